using System.Collections;
using System.Collections.Generic;

using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    /// <summary>
    /// Dynamic advice for a modification of a set:
    /// Principal: An AdvisableHashSet object.
    /// Scope: Depends on the specific advice implementation.
    /// </summary>
    /// <typeparam name="T">Type of items in the collection.</typeparam>
    internal interface IHashSetDynamicAdvice<T> : ICollectionDynamicAdviceBase
    {
        void AddItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices );

        void RemoveItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices );

        void ClearItems( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices );

        void ChangeMany( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices, IList<T> itemsToAdd, IList<T> itemsToRemove );

        T[] ToArray( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices );
    }
}
