/*
 * Wraps a HashSet<T> so that every read and every change passes through an AdviceHost. Reads run
 * in host.Execute at Read access. Changes run at Write access and walk the
 * IHashSetDynamicAdvice<T> chain, which ends in the nested Implementation advice. That advice
 * alone changes the inner set and queues a NotifyCollectionChangedEventArgs on the host for each
 * real change. After every write, RaiseEvents has the host raise whatever was queued, along with a
 * "Count" property change. Set algebra such as UnionWith or IntersectWith is reduced to one
 * ChangeMany call holding distinct lists of items to add and remove, so advices see one batch.
 * Enumeration and CopyTo work on a ToArray snapshot rather than the live set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Collections
{
    /// <summary>
    /// A set whose changes go through a chain of dynamic advices before they reach the set, and which raises
    /// <see cref="CollectionChanged"/> and <see cref="PropertyChanged"/> once a change is over.
    /// </summary>
    public class AdvisableHashSet<T> : ISet<T>, IReadOnlyCollection<T>, ICollection, INotifyCollectionChanged, INotifyPropertyChanged,
                                       IDynamicallyAdvisableHashSet
    {
        /// <summary>
        /// Only Implementation changes this set. Other members read it directly, and only inside
        /// Read or Write delegates.
        /// </summary>
        private readonly HashSet<T> items;
        /// <summary>
        /// Holds the advice chains, runs Execute at the requested access level, and keeps the
        /// queued change events until RaiseEvents.
        /// </summary>
        private readonly AdviceHost host;

        /// <summary>
        /// Initializes an empty <see cref="AdvisableHashSet{T}"/>.
        /// </summary>
        public AdvisableHashSet() : this( (IEqualityComparer<T>) null )
        {
        }

        /// <summary>
        /// Initializes an empty <see cref="AdvisableHashSet{T}"/> with an item comparer.
        /// </summary>
        public AdvisableHashSet( IEqualityComparer<T> comparer )
        {
            // A null comparer makes HashSet<T> fall back to EqualityComparer<T>.Default, and every
            // later Distinct or lookup here reuses that comparer.
            this.items = new HashSet<T>( comparer );
            // Implementation receives this set as its owner and is the advice that ends each
            // chain.
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <summary>
        /// Initializes an <see cref="AdvisableHashSet{T}"/> holding the distinct items of a collection.
        /// </summary>
        public AdvisableHashSet( IEnumerable<T> collection ) : this( collection, null )
        {
        }

        /// <summary>
        /// Initializes an <see cref="AdvisableHashSet{T}"/> holding the distinct items of a collection, compared with
        /// an item comparer.
        /// </summary>
        public AdvisableHashSet( IEnumerable<T> collection, IEqualityComparer<T> comparer )
        {
            // Duplicates under the comparer collapse, so { 1, 1, 2 } gives two items. These items
            // bypass the advice chain, so no change events are queued for them.
            this.items = new HashSet<T>( collection, comparer );
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <inheritdoc />
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each access yields a new enumerator positioned on the first advice. Callers call Current
        /// and hand GetNext() onward.
        /// </summary>
        private AdviceEnumerator<IHashSetDynamicAdvice<T>> Advices => this.host.GetEnumerator<IHashSetDynamicAdvice<T>>();

        /// <summary>
        /// Lets advices on this set, such as AggregatableHashSetAdvice, find other advices of a
        /// given interface.
        /// </summary>
        internal AdviceEnumerator<TAdvice> GetAdviceEnumerator<TAdvice>() where TAdvice : class, IDynamicAdvice
            => this.host.GetEnumerator<TAdvice>();

        /// <summary>
        /// Implementation's IExecuteActionDynamicAdvice.Invoke simply runs the action, so func runs
        /// once any earlier execute advices let it through.
        /// </summary>
        private TResult Read<TResult>( Func<TResult> func ) => this.host.Execute( ObjectAccessLevel.Read, func );

        private TResult Write<TResult>( Func<AdviceEnumerator<IHashSetDynamicAdvice<T>>, TResult> change )
        {
            try
            {
                // The advice enumerator is taken inside the delegate, after the host has granted
                // write access.
                return this.host.Execute( ObjectAccessLevel.Write, () => change( this.Advices ) );
            }
            finally
            {
                // Runs in finally, so events queued before an exception are still raised and not
                // carried into the next write.
                this.RaiseEvents();
            }
        }

        /// <summary>
        /// Raises the events of the changes made since the last call.
        /// </summary>
        internal void RaiseEvents()
        {
            // "Count" is the property name handed over for PropertyChanged alongside the
            // collection events.
            this.host.RaiseEvents( this, this.CollectionChanged, this.PropertyChanged, "Count" );
        }

        /// <inheritdoc cref="ICollection{T}.Count" />
        public int Count => this.Read( () => this.items.Count );

        /// <inheritdoc cref="ICollection{T}.Contains" />
        public bool Contains( T item ) => this.Read( () => this.items.Contains( item ) );

        /// <summary>
        /// Copies the items to an array, through the advices.
        /// </summary>
        public T[] ToArray() => this.Read( () =>
        {
            // Reads also go through the chain, so an advice can change what ToArray and the
            // enumerator see. Implementation returns a copy of the inner set.
            var advices = this.Advices;
            return advices.Current.ToArray( advices.GetNext() );
        } );

        /// <inheritdoc />
        public IEnumerator<T> GetEnumerator() => ( (IEnumerable<T>) this.ToArray() ).GetEnumerator();

        /// <summary>
        /// The non-generic enumerator reuses the snapshot as well.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <inheritdoc cref="ISet{T}.Add" />
        public bool Add( T item ) => this.Write( advices =>
        {
            // Filtering duplicates here means advices see only real additions, and a duplicate
            // returns false with no event.
            if ( this.items.Contains( item ) )
            {
                return false;
            }

            // The item lands in the set only when the chain reaches Implementation.
            advices.Current.AddItem( item, advices.GetNext() );
            return true;
        } );

        /// <summary>
        /// The bool result is dropped to fit ICollection&lt;T&gt;.Add.
        /// </summary>
        void ICollection<T>.Add( T item ) => this.Add( item );

        /// <inheritdoc cref="ICollection{T}.Remove" />
        public bool Remove( T item ) => this.Write( advices =>
        {
            // A missing item returns false without entering the chain.
            if ( !this.items.Contains( item ) )
            {
                return false;
            }

            advices.Current.RemoveItem( item, advices.GetNext() );
            return true;
        } );

        /// <inheritdoc cref="ICollection{T}.Clear" />
        public void Clear() => this.Write( advices =>
        {
            // The chain is entered even when the set is empty, and Implementation then still
            // queues a Reset event. The true result only satisfies Write's signature.
            advices.Current.ClearItems( advices.GetNext() );
            return true;
        } );

        /// <summary>
        /// Adds and removes several items as one change.
        /// </summary>
        private void ChangeMany( IEnumerable<T> toAdd, IEnumerable<T> toRemove ) => this.Write( advices =>
        {
            // Both lists are made distinct with the set's comparer and filtered against the
            // current contents. For example, with the set { 1, 2 } and toAdd { 2, 3, 3 },
            // itemsToAdd is [3].
            var itemsToAdd = toAdd.Distinct( this.items.Comparer ).Where( i => !this.items.Contains( i ) ).ToList();
            var itemsToRemove = toRemove.Distinct( this.items.Comparer ).Where( i => this.items.Contains( i ) ).ToList();
            // When nothing would change, no advice runs and nothing is queued, though RaiseEvents
            // still runs in Write's finally.
            if ( itemsToAdd.Count > 0 || itemsToRemove.Count > 0 )
            {
                advices.Current.ChangeMany( advices.GetNext(), itemsToAdd, itemsToRemove );
            }

            return true;
        } );

        /// <inheritdoc />
        public void UnionWith( IEnumerable<T> other ) => this.ChangeMany( other, new T[0] );

        /// <inheritdoc />
        public void ExceptWith( IEnumerable<T> other ) => this.ChangeMany( new T[0], other );

        /// <inheritdoc />
        public void IntersectWith( IEnumerable<T> other )
        {
            // Built with the set's comparer so membership agrees with the set's own equality. For
            // example, with the set { 1, 2, 3 } and other { 2, 4 }, items 1 and 3 are removed.
            var keep = new HashSet<T>( other, this.items.Comparer );
            // The snapshot is read outside the write, and ChangeMany re-checks each item against
            // the set once inside it.
            this.ChangeMany( new T[0], this.ToArray().Where( i => !keep.Contains( i ) ) );
        }

        /// <inheritdoc />
        public void SymmetricExceptWith( IEnumerable<T> other )
        {
            // Copying other first removes its duplicates and lets it be enumerated twice.
            var otherSet = new HashSet<T>( other, this.items.Comparer );
            var current = this.ToArray();
            // With the set { 1, 2 } and other { 2, 3 }, 3 is added and 2 is removed in one batch.
            this.ChangeMany( otherSet.Where( i => !current.Contains( i, this.items.Comparer ) ), current.Where( otherSet.Contains ) );
        }

        /// <inheritdoc />
        public bool IsSubsetOf( IEnumerable<T> other ) => this.Read( () => this.items.IsSubsetOf( other ) );

        /// <inheritdoc />
        public bool IsSupersetOf( IEnumerable<T> other ) => this.Read( () => this.items.IsSupersetOf( other ) );

        /// <inheritdoc />
        public bool IsProperSupersetOf( IEnumerable<T> other ) => this.Read( () => this.items.IsProperSupersetOf( other ) );

        /// <inheritdoc />
        public bool IsProperSubsetOf( IEnumerable<T> other ) => this.Read( () => this.items.IsProperSubsetOf( other ) );

        /// <inheritdoc />
        public bool Overlaps( IEnumerable<T> other ) => this.Read( () => this.items.Overlaps( other ) );

        /// <inheritdoc />
        public bool SetEquals( IEnumerable<T> other ) => this.Read( () => this.items.SetEquals( other ) );

        /// <inheritdoc />
        public void CopyTo( T[] array, int arrayIndex ) => this.ToArray().CopyTo( array, arrayIndex );

        /// <inheritdoc cref="ICollection{T}.IsReadOnly" />
        public bool IsReadOnly
        {
            get
            {
                // This uses the ICollectionDynamicAdviceBase chain without host.Execute.
                // Implementation answers false unless an earlier advice answers otherwise.
                var advices = this.host.GetEnumerator<ICollectionDynamicAdviceBase>();
                return advices.Current.IsReadOnly( advices.GetNext() );
            }
        }

        void ICollection.CopyTo( Array array, int index ) => ( (ICollection) this.ToArray() ).CopyTo( array, index );

        bool ICollection.IsSynchronized
        {
            get
            {
                var advices = this.host.GetEnumerator<ICollectionDynamicAdviceBase>();
                // Same chain as IsReadOnly; Implementation answers false.
                return advices.Current.IsSynchronized( advices.GetNext() );
            }
        }

        /// <summary>
        /// The set itself serves as the lock object.
        /// </summary>
        object ICollection.SyncRoot => this;

        #region Dynamic advising

        /// <summary>
        /// Gives code that sees the set only through IDynamicallyAdvisableHashSet the item type.
        /// </summary>
        Type IDynamicallyAdvisableHashSet.ItemType => typeof(T);

        /// <summary>
        /// Advising and unadvising are handled entirely by the host.
        /// </summary>
        bool IDynamicallyAdvisable.Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice ) => this.host.Advise( type, createAdvice );

        bool IDynamicallyAdvisable.Unadvise( Type type ) => this.host.Unadvise( type );

        TAdvice IDynamicallyAdvisable.QueryAdvice<TAdvice>() => this.host.QueryAdvice<TAdvice>();

        /// <summary>
        /// Gets an interface implemented by the set or by one of its advices.
        /// </summary>
        public TInterface QueryInterface<TInterface>() where TInterface : class => this as TInterface ?? this.host.QueryInterface<TInterface>();

        #endregion

        /// <summary>
        /// The last advice, which changes the set and queues the change events.
        /// </summary>
        private sealed class Implementation : HashSetDynamicAdvice<T>, IExecuteActionDynamicAdvice
        {
            /// <summary>
            /// Back-reference used to reach the inner set and the host's change queue.
            /// </summary>
            private readonly AdvisableHashSet<T> owner;

            public Implementation( AdvisableHashSet<T> owner ) : base( owner )
            {
                this.owner = owner;
            }

            /// <summary>
            /// The highest possible Order. None of this class's chain methods call nextAdvices, so
            /// it must be the end of each chain.
            /// </summary>
            public override int Order => int.MaxValue;

            /// <summary>
            /// Changes are only queued here; they are raised when Write's finally calls
            /// RaiseEvents.
            /// </summary>
            private void Queue( NotifyCollectionChangedEventArgs args ) => this.owner.host.QueueChange( args );

            /// <summary>
            /// Ends the execute chain by running the action without calling nextAdvice.
            /// </summary>
            TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
                => action.Execute();

            public override void AddItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            {
                // An event is queued only when HashSet.Add reports a new item.
                if ( this.owner.items.Add( item ) )
                {
                    this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, item ) );
                }
            }

            public override void RemoveItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            {
                // Nothing is queued when the item was already gone.
                if ( this.owner.items.Remove( item ) )
                {
                    this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, item ) );
                }
            }

            public override void ClearItems( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
            {
                this.owner.items.Clear();
                // A Reset event is queued whether or not the set held any items.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
            }

            public override void ChangeMany( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices, IList<T> itemsToAdd, IList<T> itemsToRemove )
            {
                // Removals run before additions, and each one queues its own event, so a batch
                // yields one event per item changed.
                foreach ( var item in itemsToRemove )
                {
                    this.RemoveItem( item, nextAdvices );
                }

                foreach ( var item in itemsToAdd )
                {
                    this.AddItem( item, nextAdvices );
                }
            }

            /// <summary>
            /// Returns a copy, so callers can enumerate it while the set changes.
            /// </summary>
            public override T[] ToArray( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices ) => this.owner.items.ToArray();

            /// <summary>
            /// The bottom of the chain reports the set as writable.
            /// </summary>
            public override bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;

            /// <summary>
            /// The bottom of the chain reports the set as not synchronized.
            /// </summary>
            public override bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;
        }
    }
}
