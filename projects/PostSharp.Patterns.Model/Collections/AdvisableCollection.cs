/*
 * Keeps a list whose item reads run as Read actions and whose changes run as Write actions along
 * the IExecuteActionDynamicAdvice chain of an AdviceHost. Inside a write, the change then walks
 * the ICollectionDynamicAdvice<T> chain. The nested Implementation sits last in these chains. It
 * is the only code here that changes the inner list, and it queues one change event per operation
 * in the host. Write raises the queued events once the Execute chain has returned, so handlers see
 * the finished change.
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
    /// A list whose changes go through a chain of dynamic advices (aggregation, disposal, threading, recording…)
    /// before they reach the list, and which raises <see cref="CollectionChanged"/> and <see cref="PropertyChanged"/>
    /// once a change is over.
    /// </summary>
    public class AdvisableCollection<T> : IList<T>, IList, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged,
                                          IDynamicallyAdvisableCollection
    {
        /// <summary>
        /// The items themselves. Only Implementation changes this list; the other members just read
        /// it, mostly inside Read or Write.
        /// </summary>
        private readonly List<T> items;
        /// <summary>
        /// Holds the advice chains, headed by Implementation, and the change events queued during a
        /// write.
        /// </summary>
        private readonly AdviceHost host;

        /// <summary>
        /// Initializes an empty <see cref="AdvisableCollection{T}"/>.
        /// </summary>
        public AdvisableCollection() : this( new List<T>() )
        {
        }

        /// <summary>
        /// Initializes an empty <see cref="AdvisableCollection{T}"/> with room for <paramref name="capacity"/> items.
        /// </summary>
        public AdvisableCollection( int capacity ) : this( new List<T>( capacity ) )
        {
        }

        /// <summary>
        /// Initializes an <see cref="AdvisableCollection{T}"/> with the given items.
        /// </summary>
        public AdvisableCollection( IEnumerable<T> items ) : this( new List<T>( items ) )
        {
        }

        /// <summary>
        /// All public constructors end here. The list given becomes the store without a copy, and
        /// each public constructor passes a list of its own.
        /// </summary>
        private AdvisableCollection( List<T> items )
        {
            this.items = items;
            // Passing this as owner lets advices query the collection. Implementation is handed to
            // the host as the head of its advice list.
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <inheritdoc />
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns a fresh enumerator at the first collection advice. Each advice reaches the one
        /// after it through GetNext, ending at Implementation.
        /// </summary>
        private AdviceEnumerator<ICollectionDynamicAdvice<T>> Advices => this.host.GetEnumerator<ICollectionDynamicAdvice<T>>();

        internal AdviceEnumerator<TAdvice> GetAdviceEnumerator<TAdvice>() where TAdvice : class, IDynamicAdvice
            => this.host.GetEnumerator<TAdvice>();

        /// <summary>
        /// Runs func through the IExecuteActionDynamicAdvice chain at Read level. Implementation,
        /// last in that chain, is what finally calls it.
        /// </summary>
        private TResult Read<TResult>( Func<TResult> func ) => this.host.Execute( ObjectAccessLevel.Read, func );

        /// <summary>
        /// Runs a change inside the Write chain, then raises whatever the change queued.
        /// </summary>
        private void Write( Action<AdviceEnumerator<ICollectionDynamicAdvice<T>>> change )
        {
            try
            {
                // Execute needs a result type, so the lambda returns a true that is dropped.
                this.host.Execute( ObjectAccessLevel.Write, () =>
                {
                    // The advice enumerator is taken inside the action, so the change walks the
                    // advices present when the write actually runs.
                    change( this.Advices );
                    return true;
                } );
            }
            finally
            {
                // This is in finally, so changes queued before an advice or the list threw are
                // still announced. When nothing was queued, the host returns without raising any
                // event.
                this.RaiseEvents();
            }
        }

        /// <summary>
        /// Raises the events of the changes made since the last call.
        /// </summary>
        internal void RaiseEvents()
        {
            // Count and Item[] are raised after the collection events, and only when at least one
            // change was queued.
            this.host.RaiseEvents( this, this.CollectionChanged, this.PropertyChanged, "Count", "Item[]" );
        }

        #region Reading

        /// <inheritdoc cref="ICollection{T}.Count" />
        public int Count => this.Read( () => this.items.Count );

        /// <inheritdoc cref="IList{T}.this" />
        public T this[ int index ]
        {
            get => this.Read( () => this.items[index] );
            // The old item is read inside the write. An index outside 0..Count-1 therefore throws
            // from the list before any advice runs, and the Replace event carries the value that
            // was really replaced.
            set => this.Write( advices => advices.Current.SetItem( index, value, this.items[index], advices.GetNext() ) );
        }

        /// <inheritdoc />
        public int IndexOf( T item ) => this.Read( () => this.items.IndexOf( item ) );

        /// <inheritdoc />
        public bool Contains( T item ) => this.Read( () => this.items.Contains( item ) );

        /// <inheritdoc />
        public void CopyTo( T[] array, int arrayIndex ) => this.ToArray().CopyTo( array, arrayIndex );

        /// <summary>
        /// Copies the items to an array, through the advices.
        /// </summary>
        public T[] ToArray() => this.Read( () =>
        {
            var advices = this.Advices;
            // The call goes to the first advice; Implementation, at the end, copies the list.
            return advices.Current.ToArray( advices.GetNext() );
        } );

        /// <summary>
        /// Enumerates a copy of the items taken when the enumeration starts.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ( (IEnumerable<T>) this.ToArray() ).GetEnumerator();

        /// <summary>
        /// Uses the same snapshot enumerator as the generic version.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <inheritdoc cref="ICollection{T}.IsReadOnly" />
        public bool IsReadOnly
        {
            get
            {
                // This is asked along the base collection chain without going through Execute.
                // Implementation answers false when the call reaches it.
                var advices = this.host.GetEnumerator<ICollectionDynamicAdviceBase>();
                return advices.Current.IsReadOnly( advices.GetNext() );
            }
        }

        #endregion

        #region Writing

        /// <inheritdoc />
        public void Add( T item ) => this.Write( advices => advices.Current.InsertItem( this.items.Count, item, advices.GetNext() ) );

        /// <inheritdoc />
        public void Insert( int index, T item )
        {
            // Checked before the write, with Count itself allowed. With two items, 0, 1 and 2
            // pass, and 2 appends.
            if ( index < 0 || index > this.items.Count )
            {
                throw new ArgumentOutOfRangeException( nameof(index) );
            }

            this.Write( advices => advices.Current.InsertItem( index, item, advices.GetNext() ) );
        }

        /// <summary>
        /// Adds several items at the end of the collection, as one change.
        /// </summary>
        public void AddRange( IEnumerable<T> collection )
        {
            // The source is enumerated once, here, before the write starts, so its code doesn't
            // run inside the advice chain. A null source throws ArgumentNullException from
            // ToArray.
            var newItems = collection.ToArray();
            // Count is read inside the write, so the items go at the end as it is then. With 3
            // items, they start at index 3, and one Add event lists them all.
            this.Write( advices => advices.Current.InsertMany( this.items.Count, newItems, advices.GetNext() ) );
        }

        /// <inheritdoc />
        public bool Remove( T item )
        {
            // Set by the lambda, since Write has no result of its own.
            var removed = false;
            this.Write( advices =>
            {
                // Looked up inside the write, so the index still points at the item when
                // RemoveItem runs. Only the first equal item is removed.
                var index = this.items.IndexOf( item );
                if ( index >= 0 )
                {
                    advices.Current.RemoveItem( index, this.items[index], advices.GetNext() );
                    removed = true;
                }
            } );

            // False when no item matched. Then nothing was queued, so no events are raised.
            return removed;
        }

        /// <inheritdoc cref="IList{T}.RemoveAt" />
        public void RemoveAt( int index ) => this.Write( advices => advices.Current.RemoveItem( index, this.items[index], advices.GetNext() ) );

        /// <summary>
        /// Removes <paramref name="count"/> items from <paramref name="index"/>, as one change.
        /// </summary>
        public void RemoveRange( int index, int count )
        {
            // GetRange copies the items being removed for the event. It throws for a range outside
            // the list before any advice is called.
            this.Write( advices => advices.Current.RemoveMany( index, this.items.GetRange( index, count ).ToArray(), advices.GetNext() ) );
        }

        /// <summary>
        /// Moves the item at <paramref name="oldIndex"/> to <paramref name="newIndex"/>.
        /// </summary>
        public void Move( int oldIndex, int newIndex )
        {
            // newIndex is a position in the list after the item is taken out. For a, b, c, Move(0,
            // 2) removes a to get b, c, then inserts it at 2, giving b, c, a.
            this.Write( advices => advices.Current.MoveItem( this.items[oldIndex], oldIndex, newIndex, advices.GetNext() ) );
        }

        /// <inheritdoc cref="ICollection{T}.Clear" />
        public void Clear() => this.Write( advices => advices.Current.ClearItems( advices.GetNext() ) );

        #endregion

        #region Non-generic interfaces

        object IList.this[ int index ]
        {
            get => this[index];
            // The cast throws for a value that isn't a T.
            set => this[index] = (T) value;
        }

        bool IList.IsFixedSize => false;

        int IList.Add( object value )
        {
            this.Add( (T) value );
            // Count is read after the add, so with 3 items before, this returns 3, the appended
            // item's index.
            return this.Count - 1;
        }

        /// <summary>
        /// A value that isn't a T can't be in the list, so it answers false without a read, as
        /// IndexOf answers -1.
        /// </summary>
        bool IList.Contains( object value ) => value is T item && this.Contains( item );

        int IList.IndexOf( object value ) => value is T item ? this.IndexOf( item ) : -1;

        void IList.Insert( int index, object value ) => this.Insert( index, (T) value );

        void IList.Remove( object value )
        {
            // Values of another type are ignored rather than cast.
            if ( value is T item )
            {
                this.Remove( item );
            }
        }

        /// <summary>
        /// Copies a snapshot through the array's own ICollection.CopyTo, which checks the target
        /// array's type and room.
        /// </summary>
        void ICollection.CopyTo( Array array, int index ) => ( (ICollection) this.ToArray() ).CopyTo( array, index );

        bool ICollection.IsSynchronized
        {
            get
            {
                var advices = this.host.GetEnumerator<ICollectionDynamicAdviceBase>();
                // Answered along the base chain like IsReadOnly; Implementation says false.
                return advices.Current.IsSynchronized( advices.GetNext() );
            }
        }

        /// <summary>
        /// The collection itself is the lock object offered to callers.
        /// </summary>
        object ICollection.SyncRoot => this;

        #endregion

        #region Dynamic advising

        Type IDynamicallyAdvisableCollection.ItemType => typeof(T);

        bool IDynamicallyAdvisable.Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice ) => this.host.Advise( type, createAdvice );

        bool IDynamicallyAdvisable.Unadvise( Type type ) => this.host.Unadvise( type );

        /// <summary>
        /// Returns the first advice in chain order that is a TAdvice, or null.
        /// </summary>
        TAdvice IDynamicallyAdvisable.QueryAdvice<TAdvice>() => this.host.QueryAdvice<TAdvice>();

        /// <summary>
        /// Gets an interface implemented by the collection or by one of its advices.
        /// </summary>
        public TInterface QueryInterface<TInterface>() where TInterface : class => this as TInterface ?? this.host.QueryInterface<TInterface>();

        #endregion

        /// <summary>
        /// The last advice, which changes the list and queues the change events.
        /// </summary>
        private sealed class Implementation : CollectionDynamicAdvice<T>, IExecuteActionDynamicAdvice
        {
            private readonly AdvisableCollection<T> owner;

            public Implementation( AdvisableCollection<T> owner ) : base( owner )
            {
                this.owner = owner;
            }

            public override int Order => int.MaxValue;

            /// <summary>
            /// Read from the owner on each use, so the advice and the collection share one list.
            /// </summary>
            private List<T> Items => this.owner.items;

            /// <summary>
            /// The change is queued, not raised; the owner's Write raises it once the Execute chain
            /// returns.
            /// </summary>
            private void Queue( NotifyCollectionChangedEventArgs args ) => this.owner.host.QueueChange( args );

            /// <summary>
            /// Ends the Execute chain: nextAdvice is ignored and the action runs here, after every
            /// advice before it.
            /// </summary>
            TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
                => action.Execute();

            public override void InsertItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                this.Items.Insert( index, item );
                // The Add event carries the item and the index it was inserted at.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, item, index ) );
            }

            public override void RemoveItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                this.Items.RemoveAt( index );
                // RemoveAt shifts later items down; the event gives the index the item had before.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, item, index ) );
            }

            public override void SetItem( int index, T item, T oldItem, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                this.Items[index] = item;
                // The Replace event carries the new item, the old item and their index.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Replace, item, oldItem, index ) );
            }

            public override void ClearItems( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                this.Items.Clear();
                // Reset carries no items. It is queued even when the list was already empty, so
                // Clear on an empty collection still raises events.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
            }

            /// <summary>
            /// The copy behind ToArray, CopyTo and enumeration.
            /// </summary>
            public override T[] ToArray( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices ) => this.Items.ToArray();

            public override void MoveItem( T item, int oldIndex, int newIndex, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                // RemoveAt, then Insert, so newIndex counts positions after the removal. The Move
                // event gives both indexes.
                this.Items.RemoveAt( oldIndex );
                this.Items.Insert( newIndex, item );
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Move, item, newIndex, oldIndex ) );
            }

            public override void InsertMany( int index, T[] itemsToAdd, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                this.Items.InsertRange( index, itemsToAdd );
                // One Add event covers the whole array, starting at index.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, itemsToAdd, index ) );
            }

            public override void RemoveMany( int index, T[] itemsToRemove, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
            {
                // Only the array's length sets how many items go. The array holds the items the
                // caller copied, and they go into the event.
                this.Items.RemoveRange( index, itemsToRemove.Length );
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, itemsToRemove, index ) );
            }

            /// <summary>
            /// The chain ends here, so the collection is writable unless an earlier advice answers
            /// otherwise.
            /// </summary>
            public override bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;

            public override bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;
        }
    }
}
