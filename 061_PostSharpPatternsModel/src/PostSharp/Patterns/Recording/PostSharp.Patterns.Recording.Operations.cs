using PostSharp.Patterns.Composition;
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Reflection;
using PostSharp.Patterns.Contracts;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;


namespace PostSharp.Patterns.Recording
{
    namespace Operations
    {
        #region FieldOperation<T>

        /// <summary>
        /// Represents an operation applied to a field or a property and which records every assignment
        /// of the field or property. 
        /// </summary>
        /// <typeparam name="T">Type of the field or property.</typeparam>
        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class FieldOperation<T> : Operation, IFieldOperation
        {
            private readonly LocationInfo locationInfo;
            private readonly ILocationBinding<T> locationBinding;
            private readonly T oldValue;
            private T newValue;


            internal FieldOperation( object target, T oldValue, T newValue, ILocationBinding<T> locationBinding, LocationInfo locationInfo )
            {
                this.Target = target;
                this.oldValue = oldValue;
                this.newValue = newValue;
                this.locationBinding = locationBinding;
                this.locationInfo = locationInfo;
            }

            public object Target { get; private set; }


            object IFieldOperation.OldValue => this.oldValue;


            object IFieldOperation.NewValue => this.newValue;

            /// <summary>
            /// Gets the <see cref="LocationInfo"/> corresponding to the recorded field or property.
            /// </summary>
            public LocationInfo Location => this.locationInfo;

            /// <summary>
            /// Reapplies the <see cref="OldValue"/> to the current property or field value.
            /// </summary>
            protected internal override void Undo( ReplayContext context )
            {
                this.locationBinding.SetValue( this.Target, this.oldValue );
            }

            /// <summary>
            /// Reapplies the <see cref="NewValue"/> to the current property or field value.
            /// </summary>
            protected internal override void Redo( ReplayContext context )
            {
                this.locationBinding.SetValue( this.Target, this.newValue );
            }

            /// <summary>
            /// Fires the specified action once for every affected object.
            /// </summary>
            /// <param name="action">An action deletegate.</param>
            public override void VisitAffectedObjects( Action<object> action )
            {
                action( this.Target );
            }

            [Conditional( "DEBUG" )]
            private void CheckValues( object expectedValue )
            {
                
                var currentValue = this.locationBinding.GetValue( this.Target );
                if ( !Equals( currentValue, expectedValue ) )
                {
                    throw new ArgumentException( string.Format( CultureInfo.InvariantCulture, "Expected value {{{0}}}, but got {{{1}}}.",
                        expectedValue, currentValue ) );
                }
            }

            protected internal override MergeStatus GetMergeStatus( Operation subsequent )
            {
                if ( !( subsequent is FieldOperation<T> operation ) )
                {
                    return MergeStatus.None;
                }

                if ( operation.Target != this.Target || !ReferenceEquals( operation.locationBinding, this.locationBinding ) )
                {
                    return MergeStatus.Commutative;
                }

                return MergeStatus.Mergeable;
            }

            protected internal override void Merge( Operation subsequent )
            {
                this.newValue = ( (FieldOperation<T>) subsequent ).newValue;
            }

                
            public override OperationKind OperationKind => OperationKind.Field;

        }
        #endregion

        #region MethodExecutionOperationDescriptor

        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class MethodExecutionOperationDescriptor : IOperationDescriptor
        {

            public IList<object> Arguments { get; private set; }


            public object Target { get; private set; }


            public MethodInfo Method { get; private set; }

            internal MethodExecutionOperationDescriptor( MethodInfo method, object target, Arguments arguments, string methodName )
            {
                this.Arguments = arguments;
                this.Target = target;
                this.Method = method;
                this.MethodName = methodName;
            }

            public string MethodName { get; private set; }

            public OperationKind OperationKind => OperationKind.Method;

        }
        #endregion

        #region MoveCollectionItemOperation<T>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class MoveCollectionItemOperation<T> : CollectionOperation<T>
        {
            private readonly T item;
            private readonly int oldIndex;
            private readonly int newIndex;

            internal MoveCollectionItemOperation( AdvisableCollection<T> collection, DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.ICollectionDynamicAdvice<T>> nextAdvise, T item, int oldIndex, int newIndex )
                : base( collection, nextAdvise )
            {
                this.item = item;
                this.oldIndex = oldIndex;
                this.newIndex = newIndex;
            }

            /// <summary>
            /// Gets the index at which the item was removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public override int OldIndex => this.oldIndex;

            /// <summary>
            /// Gets the index at which the item was inserted in the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            /// <remarks>
            /// The returned value is computed in the context of the final collection, without the two collection items. 
            /// In the <see cref="Undo"/> and <see cref="Redo"/> methods, we use the <see cref="Patterns.Collections.Advices.ICollectionDynamicAdvice.MoveItem"/>
            /// method which expects an index in the context of the original collection, which is the opposite of what is returned
            /// by this method.
            /// </remarks>
            public override int NewIndex => this.newIndex;

            /// <summary>
            /// Gets the item that was removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public override T OldItem => this.item;

            /// <summary>
            /// Re-executes the current operation in the opposite direction.
            /// </summary>
            protected internal override void Undo( ReplayContext context )
            {
                Advice.MoveItem( this.item, this.newIndex, this.oldIndex, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }

            /// <summary>
            /// Re-executes the current operation in the forward direction (i.e. the direction it was originally executed).
            /// </summary>
            protected internal override void Redo( ReplayContext context )
            {
                Advice.MoveItem( this.item, this.oldIndex, this.newIndex, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }

            /// <summary>
            /// Gets the operation kind, which is a constant <see cref="RecordingAspect.OperationKind"/>.
            /// </summary>
            public override OperationKind OperationKind => OperationKind.MoveCollectionItem;

        }
        #endregion

        #region NamedOperationDescriptor

        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class NamedOperationDescriptor : IOperationDescriptor
        {


            public NamedOperationDescriptor( [Required] string name )
            {
                var exception = LocationValidation.ValidateValueString( name, nameof( name ) );
                if ( exception != null )
                    throw exception;

                this.Name = name;
            }


            public string Name { get; private set; }

            public OperationKind OperationKind => OperationKind.Named;

        }
        #endregion

        #region RemoveCollectionItemOperation<T>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class RemoveCollectionItemOperation<T> : CollectionOperation<T>
        {
            private readonly int index;
            private readonly T item;

            internal RemoveCollectionItemOperation( AdvisableCollection<T> collection, DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.ICollectionDynamicAdvice<T>> nextAdvise, int index, T item )
                : base( collection, nextAdvise )
            {
                this.index = index;
                this.item = item;
            }

            /// <summary>
            /// Gets the index at which the item was removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public override int OldIndex => this.index;

            /// <summary>
            /// Gets the item that was removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public override T OldItem => this.item;

            /// <summary>
            /// Re-executes the current operation in the opposite direction.
            /// </summary>
            protected internal override void Undo( ReplayContext context )
            {
                Advice.InsertItem( this.index, this.item, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }

            /// <summary>
            /// Re-executes the current operation in the forward direction (i.e. the direction it was originally executed).
            /// </summary>
            protected internal override void Redo( ReplayContext context )
            {
                Advice.RemoveItem( this.index, this.item, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }


            /// <summary>
            /// Gets the operation kind, which is a constant <see cref="RecordingAspect.OperationKind"/>.
            /// </summary>
            public override OperationKind OperationKind => OperationKind.RemoveCollectionItem;

        }
        #endregion

        #region RemoveCollectionRangeOperation<T>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class RemoveCollectionRangeOperation<T> : CollectionOperation<T>
        {
            private readonly int index;
            private readonly T[] items;


            internal RemoveCollectionRangeOperation( AdvisableCollection<T> collection,
                                                    PostSharp.Patterns.DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.ICollectionDynamicAdvice<T>> nextAdvise,
                                                    int index,
                                                    T[] items )
                : base( collection, nextAdvise )
            {
                this.index = index;
                this.items = items;
            }

            /// <summary>
            /// Gets the index at which the item was removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public override int OldIndex => this.index;

            /// <summary>
            /// Gets the items that were removed from the <see cref="CollectionOperation{T}.Collection"/>.
            /// </summary>
            public Patterns.Collections.ReadOnlyArray<T> OldItems => new Patterns.Collections.ReadOnlyArray<T>( this.items );


            /// <summary>
            /// Re-executes the current operation in the opposite direction.
            /// </summary>
            protected internal override void Undo( ReplayContext context )
            {
                Advice.InsertMany( this.index, this.items, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }

            /// <summary>
            /// Re-executes the current operation in the forward direction (i.e. the direction it was originally executed).
            /// </summary>
            protected internal override void Redo( ReplayContext context )
            {
                Advice.RemoveMany( this.index, this.items, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }


            /// <summary>
            /// Gets the operation kind, which is a constant <see cref="RecordingAspect.OperationKind"/>.
            /// </summary>
            public override OperationKind OperationKind => OperationKind.RemoveCollectionRange;
        }
        #endregion

        #region RemoveDictionaryItemOperation<TKey,TValue>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class RemoveDictionaryItemOperation<TKey, TValue> : DictionaryOperation<TKey, TValue>
        {
            private readonly TKey key;
            private readonly TValue value;

            internal RemoveDictionaryItemOperation( AdvisableDictionary<TKey, TValue> dictionary, Patterns.DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.IDictionaryDynamicAdvice<TKey, TValue>> nextAdvice, TKey key, TValue value )
                : base( dictionary, nextAdvice )
            {
                this.key = key;
                this.value = value;
            }

            /// <summary>
            /// Gets the dictionary key that was removed from the <see cref="DictionaryOperation{TKey,TValue}.Dictionary"/>.
            /// </summary>
            public override TKey Key => this.key;


            public override TValue OldValue => this.value;


            public override OperationKind OperationKind => OperationKind.RemoveDictionaryItem;


            protected internal override void Undo( ReplayContext context )
            {
                Advice.AddItem( this.key, this.value, this.GetNextAdviceIterator() );
            }

            protected internal override void Redo( ReplayContext context )
            {
                Advice.RemoveItem( this.key, this.value, this.GetNextAdviceIterator() );
            }
        }
        #endregion

        #region RemoveSetItemOperation<T>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class RemoveSetItemOperation<T> : HashSetOperation<T>
        {
            private readonly T item;

            internal RemoveSetItemOperation( AdvisableHashSet<T> set, Patterns.DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.IHashSetDynamicAdvice<T>> nextAdvice, T item )
                : base( set, nextAdvice )
            {
                this.item = item;
            }

            /// <summary>
            /// Gets the set item that was removed from the <see cref="HashSetOperation{T}.Set"/>.
            /// </summary>
            public override T OldItem => this.item;

            /// <summary>
            /// Re-executes the current operation in the opposite direction.
            /// </summary>
            protected internal override void Undo( ReplayContext context )
            {
                Advice.AddItem( this.item, this.GetNextAdviceIterator() );
            }

            /// <summary>
            /// Re-executes the current operation in the forward direction (i.e. the direction it was originally executed).
            /// </summary>
            protected internal override void Redo( ReplayContext context )
            {
                Advice.RemoveItem( this.item, this.GetNextAdviceIterator() );
            }


            public override OperationKind OperationKind => OperationKind.RemoveSetItem;


        }
        #endregion

        #region SetCollectionItemOperation


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class SetCollectionItemOperation<T> : CollectionOperation<T>
        {
            private readonly int index;
            private readonly T newItem;
            private readonly T oldItem;

            internal SetCollectionItemOperation( AdvisableCollection<T> collection, DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.ICollectionDynamicAdvice<T>> nextAdvise, int index, T item, T oldItem )
                : base( collection, nextAdvise )
            {
                this.index = index;
                this.newItem = item;
                this.oldItem = oldItem;
            }

            /// <summary>
            /// Gets the collection index.
            /// </summary>
            public override int OldIndex => this.index;

            public override int NewIndex => this.index;


            public override T NewItem => this.newItem;

            public override T OldItem => this.oldItem;

            protected internal override void Undo( ReplayContext context )
            {
                Advice.SetItem( this.index, this.oldItem, this.newItem, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }

            protected internal override void Redo( ReplayContext context )
            {
                Advice.SetItem( this.index, this.newItem, this.OldItem, this.GetNextAdviceIterator() );
                this.Collection.RaiseEvents();
            }


            public override OperationKind OperationKind => OperationKind.SetCollectionItem;


        }
        #endregion

        #region SetDictionaryItemOperation<TKey,TValue>


        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        public sealed class SetDictionaryItemOperation<TKey, TValue> : DictionaryOperation<TKey, TValue>
        {
            private readonly TKey key;
            private readonly TValue value;
            private readonly TValue oldValue;

            internal SetDictionaryItemOperation( AdvisableDictionary<TKey, TValue> dictionary, DynamicAdvising.AdviceEnumerator<Patterns.Collections.Advices.IDictionaryDynamicAdvice<TKey, TValue>> nextAdvice, TKey key, TValue value, TValue oldValue )
                : base( dictionary, nextAdvice )
            {
                this.key = key;
                this.value = value;
                this.oldValue = oldValue;
            }

            /// <summary>
            /// Gets the dictionary key.
            /// </summary>
            public override TKey Key => this.key;


            public override TValue NewValue => this.value;


            public override TValue OldValue => this.oldValue;


            public override OperationKind OperationKind => OperationKind.SetDictionaryItem;


            protected internal override void Undo( ReplayContext context )
            {
                Advice.SetItem( this.key, this.oldValue, this.value, this.GetNextAdviceIterator() );
            }

            protected internal override void Redo( ReplayContext context )
            {
                Advice.SetItem( this.key, this.value, this.oldValue, this.GetNextAdviceIterator() );
            }
        }
        #endregion

        #region SystemOperationDescriptor

        [Obsolete( "[Recordable] aspect and its components are deprecated and will be removed in a future version." )]
        internal sealed class SystemOperationDescriptor : IOperationDescriptor
        {

            public SystemOperationDescriptor( OperationKind operationKind )
            {
                this.OperationKind = operationKind;
            }

            public OperationKind OperationKind { get; private set; }
        }
        #endregion


    }
}
