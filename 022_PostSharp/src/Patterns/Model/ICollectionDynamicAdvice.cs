/*
 * Dynamic advice for an indexed collection. Every mutation, bulk insert or remove, move and
 * ToArray call takes an AdviceEnumerator over further advices, which an implementation can use to
 * hand the call on down the chain.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface ICollectionDynamicAdvice<T> : ICollectionDynamicAdviceBase, IDynamicAdvice,
                                                     IDynamicInterfaceImplementation
    {
        void InsertItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        void RemoveItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        /// <summary>
        /// Receives both the new item and the old item it replaces at the index, so an advice can
        /// see both sides of the replacement.
        /// </summary>
        void SetItem( int index, T item, T oldItem, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        void ClearItems( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        T[] ToArray( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        /// <summary>
        /// Takes the moved item together with its old and new index.
        /// </summary>
        void MoveItem( T item, int oldIndex, int newIndex, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        void InsertMany( int index, T[] itemsToAdd, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );

        void RemoveMany( int index, T[] itemsToRemove, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices );
    }
}
