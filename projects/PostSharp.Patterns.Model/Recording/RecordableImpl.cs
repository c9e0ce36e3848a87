/*
 * Makes advisable collections recordable. RecordableImpl holds the recorder that an object is
 * attached to, and when asked it can let the recorder provider attach the object.
 * RecordableImpl.Advice closes the generic RecordableCollectionAdvice factory over the
 * collection's item type and installs the advice through Advise. Each overridden change first runs
 * base with nextAdvices and then builds an operation describing the change. That operation goes to
 * the recorder's current operation unless there is no recorder or the recorder is replaying.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// The recorder state of a recordable object: the recorder it is attached to, and whether it attaches itself to
    /// the default recorder when asked (<see cref="RecordableOptions.AutoRecord"/>).
    /// </summary>
    internal sealed class RecordableImpl
    {
        /// <summary>
        /// This is the object passed to the recorder provider and to AttachImpl; for the collection
        /// advice it is the advised collection, not the advice.
        /// </summary>
        private readonly object instance;
        private readonly RecordableOptions options;

        public RecordableImpl( object instance, RecordableOptions options )
        {
            this.instance = instance;
            this.options = options;
        }

        /// <summary>
        /// Set to the recorder by Recorder.AttachImpl and cleared by Recorder.Detach through
        /// IRecordable.Recorder; null means not attached.
        /// </summary>
        public Recorder Recorder { get; set; }

        public bool HasRecorder( bool autoAttach )
        {
            // Auto-attach runs only when no recorder is set, the caller allows it and AutoRecord
            // is among the options. The provider may return null. AttachImpl gets addOperation
            // false, so the attach itself is not recorded as an operation.
            if ( this.Recorder == null && autoAttach && ( this.options & RecordableOptions.AutoRecord ) != 0 )
            {
                RecordingServices.RecorderProvider.GetRecorder( this.instance )?.AttachImpl( this.instance, false );
            }

            // Recorder is read again because a successful AttachImpl has set it by now.
            return this.Recorder != null;
        }

        /// <summary>
        /// Makes an advisable collection recordable: its changes are recorded as operations of its recorder.
        /// </summary>
        public static bool Advice( IDynamicallyAdvisableCollection collection, RecordableOptions options )
        {
            var factory = (ICollectionDynamicAdviceFactory<RecordableOptions>) SingletonManager.GetInstance(
                typeof(RecordableCollectionAdvice<>.Factory).MakeGenericType( collection.ItemType ) );

            // The open generic advice type is passed as the key to Advise, together with a lambda
            // that builds the advice through the factory; the bool that Advise returns is passed
            // on.
            return collection.Advise( typeof(RecordableCollectionAdvice<>), _ => factory.Create( collection, options ) );
        }
    }

    /// <summary>
    /// Advice that records the changes of an <see cref="AdvisableCollection{T}"/> attached to a recorder. The
    /// operations replay the changes through the advices that follow this one, so that replaying is not recorded.
    /// </summary>
    internal sealed class RecordableCollectionAdvice<T> : CollectionDynamicAdvice<T>, IRecordable
    {
        private readonly RecordableImpl impl;

        /// <summary>
        /// Private, so instances come only from the nested Factory.
        /// </summary>
        private RecordableCollectionAdvice( IQueryInterface parent, RecordableOptions options ) : base( parent )
        {
            this.impl = new RecordableImpl( parent, options );
        }

        public override int Order => DynamicAdviceOrder.Recordable;

        /// <summary>
        /// Only IRecordable is exposed, and a query for any other interface returns null.
        /// </summary>
        public override TInterface QueryInterface<TInterface>() => typeof(TInterface) == typeof(IRecordable) ? (TInterface) (object) this : null;

        Recorder IRecordable.Recorder
        {
            get => this.impl.Recorder;
            set => this.impl.Recorder = value;
        }

        bool IRecordable.HasRecorder( bool autoAttach ) => this.impl.HasRecorder( autoAttach );

        private void Record( Operation operation )
        {
            var recorder = this.impl.Recorder;
            // Changes made while the recorder undoes or redoes are dropped, so replaying an
            // operation creates no new operations.
            if ( recorder != null && !recorder.IsReplaying )
            {
                recorder.AddToCurrentOperation( operation );
            }
        }

        public override void InsertItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            // The change is applied first and recorded only afterwards, so a change that throws in
            // base is never recorded.
            base.InsertItem( index, item, nextAdvices );
            this.Record( new AddCollectionItemOperation<T>( this.Collection, nextAdvices, index, item ) );
        }

        public override void RemoveItem( int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            base.RemoveItem( index, item, nextAdvices );
            this.Record( new RemoveCollectionItemOperation<T>( this.Collection, nextAdvices, index, item ) );
        }

        public override void SetItem( int index, T item, T oldItem, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            base.SetItem( index, item, oldItem, nextAdvices );
            this.Record( new SetCollectionItemOperation<T>( this.Collection, nextAdvices, index, item, oldItem ) );
        }

        public override void ClearItems( AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            // The items are copied before clearing, because afterwards the collection is empty and
            // the clear operation must receive the items it held.
            var oldItems = this.ToArray( nextAdvices );
            base.ClearItems( nextAdvices );
            this.Record( new ClearCollectionOperation<T>( this.Collection, nextAdvices, oldItems ) );
        }

        public override void MoveItem( T item, int oldIndex, int newIndex, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            base.MoveItem( item, oldIndex, newIndex, nextAdvices );
            this.Record( new MoveCollectionItemOperation<T>( this.Collection, nextAdvices, item, oldIndex, newIndex ) );
        }

        public override void InsertMany( int index, T[] itemsToAdd, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            base.InsertMany( index, itemsToAdd, nextAdvices );
            this.Record( new AddCollectionRangeOperation<T>( this.Collection, nextAdvices, index, itemsToAdd ) );
        }

        public override void RemoveMany( int index, T[] itemsToRemove, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices )
        {
            base.RemoveMany( index, itemsToRemove, nextAdvices );
            this.Record( new RemoveCollectionRangeOperation<T>( this.Collection, nextAdvices, index, itemsToRemove ) );
        }

        internal sealed class Factory : ICollectionDynamicAdviceFactory<RecordableOptions>
        {
            /// <summary>
            /// Reached through the non-generic factory interface that Advice casts to, once the
            /// factory type has been closed over T.
            /// </summary>
            public IDynamicAdvice Create( IDynamicallyAdvisableCollection collection, RecordableOptions payload )
                => new RecordableCollectionAdvice<T>( collection, payload );
        }
    }
}
