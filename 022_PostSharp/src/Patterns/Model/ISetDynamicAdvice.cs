using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Dynamic advice for a modification of a set:
    /// Principal: An AdvisableSet object.
    /// Scope: Depends on the specific advice implementation.
    /// </summary>
    /// <typeparam name="T">Type of items in the collection.</typeparam>
    internal interface ISetDynamicAdvice<T> : ICollectionDynamicAdviceBase
    {
        void AddItem( T item, AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvices );

        void RemoveItem( T item, AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvices );

        void ClearItems( AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvices );

        void ChangeMany( AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvices, IList<T> itemsToAdd, IList<T> itemsToRemove );

        T[] ToArray( AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvices );
    }
}
