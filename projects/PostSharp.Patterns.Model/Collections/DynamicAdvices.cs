/*
 * Defines pass-through base classes for the advices of advisable collections, dictionaries and
 * hash sets. Each virtual method forwards its arguments unchanged to nextAdvices.Current, passing
 * nextAdvices.GetNext() so the callee sees the rest of the chain. A derived advice overrides only
 * the operations it intercepts and calls base at the point where the change should continue down
 * the chain. The Collection, Dictionary and HashSet accessors cast AdvisedObject, so each holds
 * only when the advice is attached to that kind of object. DelegateAction wraps a Func so it can
 * be used as an IAction<TResult>.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    /// <summary>
    /// Base of the advices of an <see cref="AdvisableCollection{T}"/>: each method passes the change on to the next
    /// advice of the chain, the last of which changes the collection.
    /// </summary>
    internal abstract class CollectionDynamicAdvice<T> : DynamicAdvice, ICollectionDynamicAdvice<T>
    {
        /// <summary>
        /// The parent goes to DynamicAdvice, which exposes it as AdvisedObject.
        /// </summary>
        protected CollectionDynamicAdvice( IQueryInterface parent ) : base( parent )
        {
        }

        /// <summary>
        /// Gets the advised collection.
        /// </summary>
        protected internal AdvisableCollection<T> Collection => (AdvisableCollection<T>) this.AdvisedObject;

        /// <summary>
        /// An override that skips this base call stops the insert for every advice after it.
        /// </summary>
        public virtual void InsertItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.InsertItem( index, item, nextAdvices.GetNext() );

        /// <summary>
        /// Both the index and the item are passed on, so later advices do not need to look up the
        /// removed item.
        /// </summary>
        public virtual void RemoveItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.RemoveItem( index, item, nextAdvices.GetNext() );

        /// <summary>
        /// The replaced item travels with the new one, so every advice can see both sides of the
        /// change.
        /// </summary>
        public virtual void SetItem( int index, T item, T oldItem, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.SetItem( index, item, oldItem, nextAdvices.GetNext() );

        public virtual void ClearItems( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.ClearItems( nextAdvices.GetNext() );

        /// <summary>
        /// Reads follow the same chain, so an advice can change what callers see.
        /// </summary>
        public virtual T[] ToArray( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.ToArray( nextAdvices.GetNext() );

        public virtual void MoveItem( T item, int oldIndex, int newIndex, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.MoveItem( item, oldIndex, newIndex, nextAdvices.GetNext() );

        /// <summary>
        /// The whole array is passed as one call, so advices see a multi-item insert as a single
        /// change.
        /// </summary>
        public virtual void InsertMany( int index, T[] itemsToAdd, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.InsertMany( index, itemsToAdd, nextAdvices.GetNext() );

        public virtual void RemoveMany( int index, T[] itemsToRemove, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.RemoveMany( index, itemsToRemove, nextAdvices.GetNext() );

        /// <summary>
        /// Uses the separate ICollectionDynamicAdviceBase chain that the set, collection and
        /// dictionary advices all share.
        /// </summary>
        public virtual bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsReadOnly( nextAdvices.GetNext() );

        public virtual bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsSynchronized( nextAdvices.GetNext() );
    }

    /// <summary>
    /// Base of the advices of an <see cref="AdvisableDictionary{TKey,TValue}"/>.
    /// </summary>
    internal abstract class DictionaryDynamicAdvice<TKey, TValue> : DynamicAdvice, IDictionaryDynamicAdvice<TKey, TValue>
    {
        /// <summary>
        /// As with the collection base, the parent becomes AdvisedObject.
        /// </summary>
        protected DictionaryDynamicAdvice( IQueryInterface parent ) : base( parent )
        {
        }

        /// <summary>
        /// Gets the advised dictionary.
        /// </summary>
        protected internal AdvisableDictionary<TKey, TValue> Dictionary => (AdvisableDictionary<TKey, TValue>) this.AdvisedObject;

        public virtual void AddItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            => nextAdvices.Current.AddItem( key, value, nextAdvices.GetNext() );

        /// <summary>
        /// The old value is passed so later advices can react to the replaced value.
        /// </summary>
        public virtual void SetItem( TKey key, TValue value, TValue oldValue, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            => nextAdvices.Current.SetItem( key, value, oldValue, nextAdvices.GetNext() );

        /// <summary>
        /// The value is passed with the key, so later advices know what left.
        /// </summary>
        public virtual void RemoveItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            => nextAdvices.Current.RemoveItem( key, value, nextAdvices.GetNext() );

        public virtual void ClearItems( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            => nextAdvices.Current.ClearItems( nextAdvices.GetNext() );

        /// <summary>
        /// A snapshot of the pairs, which earlier advices may change.
        /// </summary>
        public virtual KeyValuePair<TKey, TValue>[] ToArray( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            => nextAdvices.Current.ToArray( nextAdvices.GetNext() );

        public virtual bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsReadOnly( nextAdvices.GetNext() );

        public virtual bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsSynchronized( nextAdvices.GetNext() );
    }

    /// <summary>
    /// Base of the advices of an <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    internal abstract class HashSetDynamicAdvice<T> : DynamicAdvice, IHashSetDynamicAdvice<T>
    {
        /// <summary>
        /// The parent must be an AdvisableHashSet&lt;T&gt; for the HashSet accessor to cast.
        /// </summary>
        protected HashSetDynamicAdvice( IQueryInterface parent ) : base( parent )
        {
        }

        /// <summary>
        /// Gets the advised set.
        /// </summary>
        protected internal AdvisableHashSet<T> HashSet => (AdvisableHashSet<T>) this.AdvisedObject;

        public virtual void AddItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.AddItem( item, nextAdvices.GetNext() );

        public virtual void RemoveItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.RemoveItem( item, nextAdvices.GetNext() );

        public virtual void ClearItems( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.ClearItems( nextAdvices.GetNext() );

        /// <summary>
        /// Unlike the other methods, the enumerator is the first argument here. Overrides must keep
        /// that order.
        /// </summary>
        public virtual void ChangeMany( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices, IList<T> itemsToAdd, IList<T> itemsToRemove )
            => nextAdvices.Current.ChangeMany( nextAdvices.GetNext(), itemsToAdd, itemsToRemove );

        /// <summary>
        /// The set's ToArray, and so its enumeration, starts at the first of these.
        /// </summary>
        public virtual T[] ToArray( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            => nextAdvices.Current.ToArray( nextAdvices.GetNext() );

        public virtual bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsReadOnly( nextAdvices.GetNext() );

        public virtual bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsSynchronized( nextAdvices.GetNext() );
    }

    /// <summary>
    /// Runs an action given as a delegate.
    /// </summary>
    internal struct DelegateAction<TResult> : IAction<TResult>
    {
        /// <summary>
        /// Whatever delegate is stored here is called by Execute.
        /// </summary>
        private readonly Func<TResult> func;

        public DelegateAction( Func<TResult> func )
        {
            this.func = func;
        }

        /// <summary>
        /// Each call runs the delegate again; nothing is cached.
        /// </summary>
        public TResult Execute() => this.func();
    }
}
