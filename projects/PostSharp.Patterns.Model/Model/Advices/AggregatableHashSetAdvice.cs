/*
 * Keeps the items of an advisable hash set attached to the set's owner when the items relationship
 * resolves to Child. For each change it calls OnAdding or OnRemoving before passing it down the
 * chain and OnChildAttached or OnChildDetached after, carrying the parent returned by the first
 * call to the second. All aggregation work goes through an IAggregatableImpl with a state object.
 * That is either the one supplied in the factory payload, or the shared Attacher, which routes
 * every call to this advice's own AggregatableImpl. Items already in the set are attached in
 * Initialize, or, when the parent relationship is ParentSurrogate, in AttachToParent; in that case
 * DetachFromParent detaches them again. Parent and child changes are passed on to the first
 * IAggregatableDependentAdvice<T> on the same set.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Model.Advices
{
    /// <summary>
    /// Dynamic advice on an advisable hash set that attaches items to and detaches them from the set's owner when the
    /// items relationship is Child, like <see cref="AggregatableCollectionAdvice{T}"/> does for lists.
    /// </summary>
    internal sealed class AggregatableHashSetAdvice<T> :
        HashSetDynamicAdvice<T>,
        IAggregatableCollection,
        IAttachable,
        IAggregatableEventRaiser
    {
        /// <summary>
        /// Reassigned by AttachToParent and read on every change to decide whether the attach and
        /// detach calls happen.
        /// </summary>
        private volatile RelationshipKind itemsRelationship;
        /// <summary>
        /// The same object as the constructor's parent, used for Count and for enumerating the
        /// current items.
        /// </summary>
        private readonly IDynamicallyAdvisableHashSet set;
        /// <summary>
        /// Assigned only when no IAggregatableImpl is supplied. Attacher reaches it by reference.
        /// </summary>
        private AggregatableImpl impl;
        /// <summary>
        /// Every aggregation call goes through this implementation together with implementorState.
        /// </summary>
        private readonly IAggregatableImpl advice;
        /// <summary>
        /// This advice itself when the shared Attacher is used.
        /// </summary>
        private readonly object implementorState;
        /// <summary>
        /// Describes the items, named "Item", with the resolved items relationship. It goes to
        /// visitors and to every attach and detach call.
        /// </summary>
        private readonly ChildInfo childInfo;

        private AggregatableHashSetAdvice( IQueryInterface parent, RelationshipInfo relationshipInfo, IAggregatableImpl impl, object implementorState ) : base( parent )
        {
            // Resolved first so that childInfo below carries the resolved kind.
            this.itemsRelationship = GetRealItemsRelationshipKind( relationshipInfo );
            this.childInfo = new ChildInfo( "Item", typeof(T),
                                            new RelationshipInfo( relationshipInfo.Relationship, this.itemsRelationship,
                                                                  relationshipInfo.PropagateBehaviorsToItems, relationshipInfo.PropagateBehaviorsToItems ) );

            // The factory passes the advised hash set as parent.
            this.set = (IDynamicallyAdvisableHashSet) parent;

            // A supplied implementation is used as-is, with the state that came with it.
            if ( impl != null )
            {
                this.advice = impl;
                this.implementorState = implementorState;
            }
            else
            {
                // Builds this advice's own implementation, with the Attacher as the way back to
                // this advice and a parent relationship derived from the relationship and the
                // resolved items kind.
                this.impl = new AggregatableImpl( parent, new AttacherInstance( this, Attacher.Instance ), this,
                                                  relationshipInfo.Relationship.GetRealRelationshipKind( true, this.itemsRelationship ) );
                this.advice = Attacher.Instance;
                this.implementorState = this;
            }
        }

        public override void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice )
        {
            // In the ParentSurrogate case, attaching the existing items waits for AttachToParent.
            if ( this.advice.GetParentRelationship( this.implementorState ) != RelationshipKind.ParentSurrogate )
            {
                this.AddAllChildren();
            }
        }

        private void AddAllChildren()
        {
            // Enumerating the set walks a ToArray snapshot, so the items can be attached one by
            // one without tripping over changes.
            if ( this.itemsRelationship == RelationshipKind.Child && this.set.Count > 0 )
            {
                foreach ( T item in this.set )
                {
                    // This is the same pairing as AddItem, but applied to items already in the
                    // set.
                    var parent = this.OnAdding( item );
                    this.OnAdded( parent, item );
                }
            }
        }

        private static RelationshipKind GetRealItemsRelationshipKind( RelationshipInfo relationshipInfo )
        {
            // Value-type items never take part, so a Child relationship on int items becomes None.
            var relationshipKind = relationshipInfo.ItemsRelationship.GetRealRelationshipKind( false, RelationshipKind.Reference );
            if ( relationshipKind != RelationshipKind.None && typeof(T).IsValueType )
            {
                relationshipKind = RelationshipKind.None;
            }

            // A Default kind left after resolution is replaced by the default for T.
            if ( relationshipKind == RelationshipKind.Default )
            {
                relationshipKind = RelationshipHelper.GetDefaultRelationship( typeof(T) );
            }

            return relationshipKind;
        }

        bool IAggregatable.VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            // Only Child items are visited. A visitor returning false stops the walk, and false is
            // returned.
            if ( this.itemsRelationship == RelationshipKind.Child )
            {
                // The set enumerates a copy of its items, so visitors never run against a set being changed.
                foreach ( var child in this.set )
                {
                    if ( !visitor( child, this.childInfo, state ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Parent, its events and ParentRelationship are all answered by the aggregation
        /// implementation.
        /// </summary>
        object IAggregatable.Parent => this.advice.GetParent( this.implementorState );

        public event EventHandler ParentChanged
        {
            add => this.advice.AddParentChangedHandler( this.implementorState, value );
            remove => this.advice.RemoveParentChangedHandler( this.implementorState, value );
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            add => this.advice.AddAncestorChangeHandler( this.implementorState, value );
            remove => this.advice.RemoveAncestorChangeHandler( this.implementorState, value );
        }

        RelationshipKind IAggregatable.ParentRelationship => this.advice.GetParentRelationship( this.implementorState );

        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState )
        {
            // The advice attaches first and then recomputes the items relationship from the new
            // relationship info.
            var success = this.advice.AttachToParent( this.implementorState, new AttacherInstance( attacherState, attacher ), relationshipInfo );
            this.itemsRelationship = GetRealItemsRelationshipKind( relationshipInfo );

            // This is the ParentSurrogate case skipped in Initialize, so existing items are
            // attached now.
            if ( this.advice.GetParentRelationship( this.implementorState ) == RelationshipKind.ParentSurrogate )
            {
                this.AddAllChildren();
            }

            return success;
        }

        bool IAttachable.DetachFromParent()
        {
            // This mirrors AttachToParent: in the ParentSurrogate case, items are detached before
            // the set leaves its parent.
            if ( this.advice.GetParentRelationship( this.implementorState ) == RelationshipKind.ParentSurrogate &&
                 this.itemsRelationship == RelationshipKind.Child && this.set.Count > 0 )
            {
                foreach ( T item in this.set )
                {
                    var parent = this.OnRemoving( item );
                    this.OnRemoved( parent, item );
                }
            }

            return this.advice.DetachFromParent( this.implementorState );
        }

        /// <summary>
        /// There is no state to restore after deserialization.
        /// </summary>
        void IAttachable.OnDeserialization( object sender )
        {
        }

        void IAggregatableEventRaiser.OnAncestorChanged( AncestorChangedEventArgs args )
        {
            this.impl.OnAncestorChanged( args );
        }

        void IAggregatableEventRaiser.OnParentChanged()
        {
            this.impl.OnParentChanged();

            // HasValue is false when no dependent advice is attached. Only the first one is
            // called, and it receives the rest of the enumerator.
            var enumerator = this.GetClients();
            if ( enumerator.HasValue )
            {
                enumerator.Current.OnParentChanged( enumerator.GetNext() );
            }
        }

        void IAggregatableEventRaiser.OnChildAttached( object child, ChildInfo childInfo )
        {
            var enumerator = this.GetClients();
            if ( enumerator.HasValue )
            {
                // The child is cast back to T for the typed dependent advice.
                enumerator.Current.OnChildAttached( (T) child, enumerator.GetNext() );
            }
        }

        void IAggregatableEventRaiser.OnChildDetached( object child, ChildInfo childInfo )
        {
            var enumerator = this.GetClients();
            if ( enumerator.HasValue )
            {
                enumerator.Current.OnChildDetached( (T) child, enumerator.GetNext() );
            }
        }

        /// <summary>
        /// A fresh enumerator is taken on each call from the set's
        /// IAggregatableDependentAdvice&lt;T&gt; chain.
        /// </summary>
        private AdviceEnumerator<IAggregatableDependentAdvice<T>> GetClients() => this.HashSet.GetAdviceEnumerator<IAggregatableDependentAdvice<T>>();

        /// <summary>
        /// For non-Child items no parent is sought and null is carried to OnAdded, which then does
        /// nothing.
        /// </summary>
        private object OnAdding( T item )
            => this.itemsRelationship == RelationshipKind.Child ? this.advice.OnAdding( this.implementorState, item, this.childInfo ) : null;

        private void OnAdded( object parent, T item )
        {
            if ( this.itemsRelationship == RelationshipKind.Child )
            {
                this.advice.OnChildAttached( this.implementorState, parent, item, this.childInfo );
            }
        }

        private object OnRemoving( T item )
            => this.itemsRelationship == RelationshipKind.Child ? this.advice.OnRemoving( this.implementorState, item, this.childInfo ) : null;

        private void OnRemoved( object parent, T item )
        {
            if ( this.itemsRelationship == RelationshipKind.Child )
            {
                this.advice.OnChildDetached( this.implementorState, parent, item, this.childInfo );
            }
        }

        /// <summary>
        /// If the chain throws, OnAdded does not run for the item already prepared by OnAdding.
        /// </summary>
        public override void AddItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
        {
            var parent = this.OnAdding( item );
            base.AddItem( item, nextAdvices );
            this.OnAdded( parent, item );
        }

        public override void RemoveItem( T item, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
        {
            var parent = this.OnRemoving( item );
            base.RemoveItem( item, nextAdvices );
            this.OnRemoved( parent, item );
        }

        /// <summary>
        /// All OnRemoving calls run first, then all OnAdding calls, then the chain, then OnRemoved
        /// and OnAdded, with parents kept by index. With remove [a] and add [b, c], the order is
        /// OnRemoving(a), OnAdding(b), OnAdding(c), the change, OnRemoved(a), OnAdded(b),
        /// OnAdded(c).
        /// </summary>
        public override void ChangeMany( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices, IList<T> itemsToAdd, IList<T> itemsToRemove )
        {
            var removedParents = new object[itemsToRemove.Count];
            for ( var i = 0; i < itemsToRemove.Count; i++ )
            {
                removedParents[i] = this.OnRemoving( itemsToRemove[i] );
            }

            var addedParents = new object[itemsToAdd.Count];
            for ( var i = 0; i < itemsToAdd.Count; i++ )
            {
                addedParents[i] = this.OnAdding( itemsToAdd[i] );
            }

            base.ChangeMany( nextAdvices, itemsToAdd, itemsToRemove );

            for ( var i = 0; i < itemsToRemove.Count; i++ )
            {
                this.OnRemoved( removedParents[i], itemsToRemove[i] );
            }

            for ( var i = 0; i < itemsToAdd.Count; i++ )
            {
                this.OnAdded( addedParents[i], itemsToAdd[i] );
            }
        }

        public override void ClearItems( AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvices )
        {
            // These stay null unless the items are Child, which skips the detach loop after the
            // clear.
            T[] oldItems = null;
            object[] parents = null;

            if ( this.itemsRelationship == RelationshipKind.Child )
            {
                // The items are read through the rest of the chain before the clear, since
                // afterwards they are gone.
                oldItems = this.ToArray( nextAdvices );
                parents = new object[oldItems.Length];
                for ( var i = 0; i < oldItems.Length; i++ )
                {
                    parents[i] = this.OnRemoving( oldItems[i] );
                }
            }

            base.ClearItems( nextAdvices );

            if ( oldItems != null )
            {
                for ( var i = 0; i < oldItems.Length; i++ )
                {
                    this.OnRemoved( parents[i], oldItems[i] );
                }
            }
        }

        /// <summary>
        /// Only these three interfaces are answered. Any other interface gets null here.
        /// </summary>
        public override TInterface QueryInterface<TInterface>()
        {
            if ( typeof(TInterface) == typeof(IAggregatable) ||
                 typeof(TInterface) == typeof(IAggregatableCollection) ||
                 typeof(TInterface) == typeof(IAttachable) )
            {
                return (TInterface) (object) this;
            }

            return null;
        }

        /// <summary>
        /// Positions this advice in the chain by DynamicAdviceOrder.Aggregatable.
        /// </summary>
        public override int Order => DynamicAdviceOrder.Aggregatable;

        /// <summary>
        /// Reflects the latest resolution, which changes after AttachToParent.
        /// </summary>
        public RelationshipKind ItemsRelationship => this.itemsRelationship;

        /// <summary>
        /// Builds the advice from the relationship, implementation and state carried in the
        /// payload.
        /// </summary>
        internal sealed class Factory : IHashSetDynamicAdviceFactory<AggregatableAdvicePayload>
        {
            public IDynamicAdvice Create( IDynamicallyAdvisableHashSet hashSet, AggregatableAdvicePayload payload )
                => new AggregatableHashSetAdvice<T>( hashSet, payload.RelationshipInfo, payload.AggregatableImpl, payload.AggregatableImplementorState );
        }

        /// <summary>
        /// A single shared, stateless instance. Each call's state argument is the
        /// AggregatableHashSetAdvice whose impl it uses.
        /// </summary>
        private sealed class Attacher : IAggregatableImpl
        {
            public static readonly Attacher Instance = new Attacher();

            private Attacher()
            {
            }

            /// <summary>
            /// Returns a reference to the advice's impl field, so calls and event subscriptions act
            /// on the stored field itself.
            /// </summary>
            private static ref AggregatableImpl Impl( object state ) => ref ( (AggregatableHashSetAdvice<T>) state ).impl;

            /// <summary>
            /// The set, not the advice, is reported as the node.
            /// </summary>
            object IAttacher.GetNode( object state ) => ( (AggregatableHashSetAdvice<T>) state ).set;

            void IAttacher.OnChildAttached( object state, object parent, object child, ChildInfo childInfo ) => Impl( state ).OnChildAttached( parent, child, childInfo );

            void IAttacher.OnChildDetached( object state, object parent, object child, ChildInfo childInfo ) => Impl( state ).OnChildDetached( parent, child, childInfo );

            object IAttacher.AttachChild( object state, object child, ChildInfo childInfo ) => Impl( state ).AttachChild( child, childInfo );

            object IAttacher.DetachChild( object state, object child, ChildInfo childInfo ) => Impl( state ).DetachChild( child, childInfo );

            RelationshipKind IAggregatableImpl.GetParentRelationship( object state ) => Impl( state ).ParentRelationship;

            object IAggregatableImpl.GetParent( object state ) => Impl( state ).Parent;

            void IAggregatableImpl.AddParentChangedHandler( object state, EventHandler onParentChanged ) => Impl( state ).ParentChanged += onParentChanged;

            void IAggregatableImpl.RemoveParentChangedHandler( object state, EventHandler onParentChanged ) => Impl( state ).ParentChanged -= onParentChanged;

            void IAggregatableImpl.AddAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged )
                => Impl( state ).AncestorChanged += onAncestorChanged;

            void IAggregatableImpl.RemoveAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged )
                => Impl( state ).AncestorChanged -= onAncestorChanged;

            object IAggregatableImpl.OnAdding( object state, object item, ChildInfo childInfo ) => Impl( state ).OnAdding( item, childInfo );

            object IAggregatableImpl.OnRemoving( object state, object item, ChildInfo childInfo ) => Impl( state ).OnRemoving( item, childInfo );

            bool IAggregatableImpl.AttachToParent( object state, AttacherInstance attacher, RelationshipInfo relationship )
                => Impl( state ).AttachToParent( attacher, relationship, true );

            bool IAggregatableImpl.DetachFromParent( object state ) => Impl( state ).DetachFromParent();
        }
    }
}
