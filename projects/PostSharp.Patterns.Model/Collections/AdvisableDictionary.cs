/*
 * Keeps a Dictionary<TKey, TValue> whose entry reads run as Read actions and whose changes run as
 * Write actions along the IExecuteActionDynamicAdvice chain of an AdviceHost. Inside a write, the
 * change walks the IDictionaryDynamicAdvice<TKey, TValue> chain to the nested Implementation.
 * Implementation is last in the chains and is the only code here that changes the inner
 * dictionary, queuing one change event per operation. Write raises the queued events, with
 * property changes for Count, Item[], Keys and Values, after the Execute chain has returned. Keys,
 * Values, copying and enumeration work on a snapshot array taken through the advices.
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
    /// A dictionary whose changes go through a chain of dynamic advices before they reach the dictionary, and which
    /// raises <see cref="CollectionChanged"/> and <see cref="PropertyChanged"/> once a change is over.
    /// </summary>
    public class AdvisableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary, IReadOnlyDictionary<TKey, TValue>,
                                                     INotifyCollectionChanged, INotifyPropertyChanged, IDynamicallyAdvisableDictionary
    {
        /// <summary>
        /// The entries; only Implementation changes them.
        /// </summary>
        private readonly Dictionary<TKey, TValue> items;
        /// <summary>
        /// Holds the advice chains, headed by Implementation, and the change events queued during a
        /// write.
        /// </summary>
        private readonly AdviceHost host;

        /// <summary>
        /// Initializes an empty <see cref="AdvisableDictionary{TKey,TValue}"/>.
        /// </summary>
        public AdvisableDictionary() : this( (IEqualityComparer<TKey>) null )
        {
        }

        /// <summary>
        /// Initializes an empty <see cref="AdvisableDictionary{TKey,TValue}"/> with a key comparer.
        /// </summary>
        public AdvisableDictionary( IEqualityComparer<TKey> comparer )
        {
            // A null comparer makes the dictionary use the default equality comparer of TKey.
            this.items = new Dictionary<TKey, TValue>( comparer );
            // Each constructor creates the host after the dictionary, passing this as owner and
            // Implementation as the head of the advice list.
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <summary>
        /// Initializes an empty <see cref="AdvisableDictionary{TKey,TValue}"/> that can hold <paramref name="capacity"/>
        /// items without growing.
        /// </summary>
        public AdvisableDictionary( int capacity )
        {
            // A negative capacity throws ArgumentOutOfRangeException from the Dictionary
            // constructor.
            this.items = new Dictionary<TKey, TValue>( capacity );
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <summary>
        /// Initializes an empty <see cref="AdvisableDictionary{TKey,TValue}"/> with a capacity and a key comparer.
        /// </summary>
        public AdvisableDictionary( int capacity, IEqualityComparer<TKey> comparer )
        {
            this.items = new Dictionary<TKey, TValue>( capacity, comparer );
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <summary>
        /// Initializes an <see cref="AdvisableDictionary{TKey,TValue}"/> that holds the items of <paramref name="dictionary"/>.
        /// </summary>
        public AdvisableDictionary( IDictionary<TKey, TValue> dictionary )
        {
            // The entries are copied, so later changes to the source don't reach this dictionary.
            // The copy uses the default key comparer, not the source's.
            this.items = new Dictionary<TKey, TValue>( dictionary );
            this.host = new AdviceHost( this, new Implementation( this ) );
        }

        /// <inheritdoc />
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns a fresh enumerator at the first dictionary advice. Each advice passes on through
        /// GetNext, ending at Implementation.
        /// </summary>
        private AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> Advices => this.host.GetEnumerator<IDictionaryDynamicAdvice<TKey, TValue>>();

        internal AdviceEnumerator<TAdvice> GetAdviceEnumerator<TAdvice>() where TAdvice : class, IDynamicAdvice
            => this.host.GetEnumerator<TAdvice>();

        /// <summary>
        /// Runs func at Read level through the Execute chain; Implementation, last in that chain,
        /// calls it.
        /// </summary>
        private TResult Read<TResult>( Func<TResult> func ) => this.host.Execute( ObjectAccessLevel.Read, func );

        private void Write( Action<AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>>> change )
        {
            try
            {
                // Execute needs a result, so the lambda returns a true that is dropped.
                this.host.Execute( ObjectAccessLevel.Write, () =>
                {
                    // The enumerator is taken inside the action, so the advices present when the
                    // write runs see the change.
                    change( this.Advices );
                    return true;
                } );
            }
            finally
            {
                // This is in finally, so changes queued before a throw are still raised. After
                // Add's duplicate-key error nothing is queued, and the host raises nothing.
                this.RaiseEvents();
            }
        }

        /// <summary>
        /// Raises the events of the changes made since the last call.
        /// </summary>
        internal void RaiseEvents()
        {
            // Keys and Values are announced too, since they are built from the entries. Like Count
            // and Item[], they are raised only when a change was queued.
            this.host.RaiseEvents( this, this.CollectionChanged, this.PropertyChanged, "Count", "Item[]", "Keys", "Values" );
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.this" />
        public TValue this[ TKey key ]
        {
            // A missing key throws KeyNotFoundException from the dictionary, while the IDictionary
            // indexer returns null instead.
            get => this.Read( () => this.items[key] );
            set => this.Write( advices =>
            {
                // Looked up inside the write, so the choice between replacing and adding matches
                // the state when the advice runs. The old value goes into the Replace event.
                if ( this.items.TryGetValue( key, out var oldValue ) )
                {
                    advices.Current.SetItem( key, value, oldValue, advices.GetNext() );
                }
                else
                {
                    // A new key goes down the chain as an add and queues an Add event.
                    advices.Current.AddItem( key, value, advices.GetNext() );
                }
            } );
        }

        /// <inheritdoc cref="ICollection{T}.Count" />
        public int Count => this.Read( () => this.items.Count );

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Keys" />
        public ICollection<TKey> Keys => this.ToArray().Select( p => p.Key ).ToList();

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Values" />
        public ICollection<TValue> Values => this.ToArray().Select( p => p.Value ).ToList();

        /// <summary>
        /// Returns the same snapshot list as the Keys property, and Values likewise below.
        /// </summary>
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => this.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => this.Values;

        /// <inheritdoc cref="IDictionary{TKey,TValue}.ContainsKey" />
        public bool ContainsKey( TKey key ) => this.Read( () => this.items.ContainsKey( key ) );

        /// <inheritdoc cref="IDictionary{TKey,TValue}.TryGetValue" />
        public bool TryGetValue( TKey key, out TValue value )
        {
            // A lambda can't assign an out parameter, so the value comes back wrapped. A null
            // tuple means the key is missing. A key mapped to null or default still gives a tuple,
            // so the method returns true with that value.
            var found = this.Read( () => this.items.TryGetValue( key, out var v ) ? Tuple.Create( v ) : null );
            // When the key is missing, value gets the default of TValue.
            value = found == null ? default : found.Item1;
            return found != null;
        }

        /// <summary>
        /// Copies the entries to an array, through the advices.
        /// </summary>
        public KeyValuePair<TKey, TValue>[] ToArray() => this.Read( () =>
        {
            var advices = this.Advices;
            // Implementation, at the end of the chain, copies the pairs in the dictionary's
            // enumeration order.
            return advices.Current.ToArray( advices.GetNext() );
        } );

        /// <inheritdoc />
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => ( (IEnumerable<KeyValuePair<TKey, TValue>>) this.ToArray() ).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Add" />
        public void Add( TKey key, TValue value )
        {
            this.Write( advices =>
            {
                // Checked inside the write, before any advice is called. A duplicate key throws
                // ArgumentException, and nothing is queued.
                if ( this.items.ContainsKey( key ) )
                {
                    throw new ArgumentException( "An item with the same key has already been added.", nameof(key) );
                }

                advices.Current.AddItem( key, value, advices.GetNext() );
            } );
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Remove(TKey)" />
        public bool Remove( TKey key )
        {
            // Set by the lambda, since Write has no result of its own.
            var removed = false;
            this.Write( advices =>
            {
                // The value is fetched so the Remove event can carry the whole pair.
                if ( this.items.TryGetValue( key, out var value ) )
                {
                    advices.Current.RemoveItem( key, value, advices.GetNext() );
                    removed = true;
                }
            } );

            // False when the key was missing; then no events are raised.
            return removed;
        }

        /// <inheritdoc cref="ICollection{T}.Clear" />
        public void Clear() => this.Write( advices => advices.Current.ClearItems( advices.GetNext() ) );

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get
            {
                var advices = this.host.GetEnumerator<ICollectionDynamicAdviceBase>();
                // This is asked along the base collection chain without going through Execute.
                // Implementation answers false when the call reaches it.
                return advices.Current.IsReadOnly( advices.GetNext() );
            }
        }

        /// <summary>
        /// Goes through Add, so a duplicate key throws.
        /// </summary>
        void ICollection<KeyValuePair<TKey, TValue>>.Add( KeyValuePair<TKey, TValue> item ) => this.Add( item.Key, item.Value );

        /// <summary>
        /// True only when the key is present and its value equals item.Value under the default
        /// comparer of TValue.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains( KeyValuePair<TKey, TValue> item )
            => this.TryGetValue( item.Key, out var value ) && EqualityComparer<TValue>.Default.Equals( value, item.Value );

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo( KeyValuePair<TKey, TValue>[] array, int arrayIndex ) => this.ToArray().CopyTo( array, arrayIndex );

        /// <summary>
        /// Removes by key only after the value matched. The check is a read, and the removal is a
        /// separate write.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove( KeyValuePair<TKey, TValue> item )
            => ( (ICollection<KeyValuePair<TKey, TValue>>) this ).Contains( item ) && this.Remove( item.Key );

        #region Non-generic interfaces

        object IDictionary.this[ object key ]
        {
            // Returns null for a key of another type or a missing key, where the typed indexer
            // would throw.
            get => key is TKey k && this.TryGetValue( k, out var value ) ? (object) value : null;
            // The casts throw for wrong types; otherwise this adds or replaces like the typed
            // indexer.
            set => this[(TKey) key] = (TValue) value;
        }

        /// <summary>
        /// Keys builds a List&lt;TKey&gt;, which implements ICollection, so the cast holds; the
        /// same goes for Values below.
        /// </summary>
        ICollection IDictionary.Keys => (ICollection) this.Keys;

        ICollection IDictionary.Values => (ICollection) this.Values;

        bool IDictionary.IsReadOnly => ( (ICollection<KeyValuePair<TKey, TValue>>) this ).IsReadOnly;

        bool IDictionary.IsFixedSize => false;

        void IDictionary.Add( object key, object value ) => this.Add( (TKey) key, (TValue) value );

        /// <summary>
        /// False for a key of another type.
        /// </summary>
        bool IDictionary.Contains( object key ) => key is TKey k && this.ContainsKey( k );

        /// <summary>
        /// Enumerates a dictionary rebuilt from a snapshot, so changes made during enumeration
        /// don't affect it.
        /// </summary>
        IDictionaryEnumerator IDictionary.GetEnumerator() => new Dictionary<TKey, TValue>( this.ToArray().ToDictionary( p => p.Key, p => p.Value ) ).GetEnumerator();

        void IDictionary.Remove( object key )
        {
            // Keys of another type are ignored rather than cast.
            if ( key is TKey k )
            {
                this.Remove( k );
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
        /// The dictionary itself is the lock object offered to callers.
        /// </summary>
        object ICollection.SyncRoot => this;

        #endregion

        #region Dynamic advising

        Type IDynamicallyAdvisableDictionary.KeyType => typeof(TKey);

        Type IDynamicallyAdvisableDictionary.ValueType => typeof(TValue);

        bool IDynamicallyAdvisable.Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice ) => this.host.Advise( type, createAdvice );

        bool IDynamicallyAdvisable.Unadvise( Type type ) => this.host.Unadvise( type );

        /// <summary>
        /// Returns the first advice in chain order that is a TAdvice, or null.
        /// </summary>
        TAdvice IDynamicallyAdvisable.QueryAdvice<TAdvice>() => this.host.QueryAdvice<TAdvice>();

        /// <summary>
        /// Gets an interface implemented by the dictionary or by one of its advices.
        /// </summary>
        public TInterface QueryInterface<TInterface>() where TInterface : class => this as TInterface ?? this.host.QueryInterface<TInterface>();

        #endregion

        /// <summary>
        /// The last advice, which changes the dictionary and queues the change events.
        /// </summary>
        private sealed class Implementation : DictionaryDynamicAdvice<TKey, TValue>, IExecuteActionDynamicAdvice
        {
            private readonly AdvisableDictionary<TKey, TValue> owner;

            public Implementation( AdvisableDictionary<TKey, TValue> owner ) : base( owner )
            {
                this.owner = owner;
            }

            public override int Order => int.MaxValue;

            /// <summary>
            /// The change is queued, not raised; the owner's Write raises it after the Execute
            /// chain returns.
            /// </summary>
            private void Queue( NotifyCollectionChangedEventArgs args ) => this.owner.host.QueueChange( args );

            /// <summary>
            /// Ends the Execute chain: nextAdvice is ignored and the action runs here, after every
            /// advice before it.
            /// </summary>
            TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
                => action.Execute();

            public override void AddItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            {
                // Dictionary.Add throws for a key already present. The typed Add and the indexer
                // only get here for a new key.
                this.owner.items.Add( key, value );
                // Dictionary events carry the pair but no index.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>( key, value ) ) );
            }

            public override void SetItem( TKey key, TValue value, TValue oldValue, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            {
                this.owner.items[key] = value;
                // Replace carries the new pair and the old pair, which share the key.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Replace,
                                                                  new KeyValuePair<TKey, TValue>( key, value ),
                                                                  new KeyValuePair<TKey, TValue>( key, oldValue ) ) );
            }

            public override void RemoveItem( TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            {
                this.owner.items.Remove( key );
                // The value passed in by the caller completes the pair in the event.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>( key, value ) ) );
            }

            public override void ClearItems( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices )
            {
                this.owner.items.Clear();
                // Reset carries no items. It is queued even when the dictionary was already empty.
                this.Queue( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
            }

            /// <summary>
            /// The copy behind ToArray, Keys, Values, CopyTo and enumeration.
            /// </summary>
            public override KeyValuePair<TKey, TValue>[] ToArray( AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices ) => this.owner.items.ToArray();

            /// <summary>
            /// The chain ends here, so the dictionary is writable unless an earlier advice answers
            /// otherwise.
            /// </summary>
            public override bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;

            public override bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices ) => false;
        }
    }
}
