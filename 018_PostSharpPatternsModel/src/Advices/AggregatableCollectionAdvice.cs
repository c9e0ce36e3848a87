/*
 * Attaches each item of a dynamically advised list-like collection to that collection as a child
 * in an aggregation tree, and detaches it again, as long as the items relationship resolves to
 * Child. Insert, remove, set and clear calls are bracketed in pairs: an OnAdding or OnRemoving
 * step runs before the call goes down the advice chain, and an OnChildAttached or OnChildDetached
 * step runs after it. The first step's return value is handed to the second. Tree operations go
 * either to an IAggregatableImpl and state taken from the payload, or to an owned AggregatableImpl
 * reached through the private Attacher singleton with this advice as state. When the collection's
 * own parent relationship is ParentSurrogate, existing items are attached in AttachToParent
 * instead of Initialize and detached in DetachFromParent.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.Advices
{
    /// <summary>
    /// Acts as the collection's IAggregatable node: QueryInterface hands out this object, and its
    /// parent, event and relationship members all route through advice and implementorState, so
    /// callers see the same tree node whichever implementation was chosen.
    /// </summary>
    internal sealed class AggregatableCollectionAdvice<T> : 
        CollectionDynamicAdvice<T>, 
        IAggregatableCollection, 
        IAttachable,
        IAggregatableEventRaiser
    {
        /// <summary>
        /// Only the value Child makes the add and remove hooks and VisitChildren do anything.
        /// AttachToParent reassigns it after construction, and volatile makes that write visible to
        /// other threads reading it in the hooks.
        /// </summary>
        private volatile RelationshipKind itemsRelationship;
        private readonly IDynamicallyAdvisableCollection collection;
        /// <summary>
        /// Assigned only when the payload supplies no IAggregatableImpl; the Attacher members and
        /// the event-raiser members read it.
        /// </summary>
        private AggregatableImpl impl;
        /// <summary>
        /// Together with implementorState this picks the tree implementation: every aggregation
        /// call is made as advice.Method(implementorState, ...). With no payload implementation,
        /// they are the Attacher singleton and this advice.
        /// </summary>
        private readonly IAggregatableImpl advice;
        private readonly object implementorState;
        /// <summary>
        /// Describes every item as a child named "Item" of type T; it is built once and passed to
        /// each attach, detach and visitor call.
        /// </summary>
        private readonly ChildInfo childInfo;

        /// <summary>
        /// The child info keeps the outer Relationship and PropagateBehaviorsToItems values but
        /// carries the resolved items kind. The parent must be an IDynamicallyAdvisableCollection,
        /// or the cast below throws InvalidCastException.
        /// </summary>
        private AggregatableCollectionAdvice(IQueryInterface parent, RelationshipInfo relationshipInfo, IAggregatableImpl? impl, object? implementorState) : base(parent)
        {             
            this.itemsRelationship = GetRealItemsRelationshipKind(relationshipInfo);
            childInfo = new ChildInfo("Item", typeof(T), new RelationshipInfo(relationshipInfo.Relationship, this.itemsRelationship, relationshipInfo.PropagateBehaviorsToItems, relationshipInfo.PropagateBehaviorsToItems));

            this.collection = (IDynamicallyAdvisableCollection)parent;

            if (impl != null)
            {
                this.advice = impl;
                this.implementorState = implementorState!;
            }
            else
            {
                // The node's own relationship kind is resolved with the items kind as an input.
                // The AttacherInstance pairs this advice with the Attacher, so calls that come
                // back from the impl land on this object.
                this.impl = new AggregatableImpl(parent, new AttacherInstance(this, Attacher.Instance), this, relationshipInfo.Relationship.GetRealRelationshipKind(true, this.itemsRelationship));
                this.advice = Attacher.Instance;
                this.implementorState = this;
            }
        }

        /// <summary>
        /// Existing items are attached here unless the parent relationship is ParentSurrogate; in
        /// that case AttachToParent attaches them once the surrogate has been connected.
        /// </summary>
        public override void Initialize(IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice)
        {
            if (this.advice.GetParentRelationship(this.implementorState) != RelationshipKind.ParentSurrogate)
                this.AddAllChildren();
        }

        private void AddAllChildren()
        {
            // Runs the same OnAdding and OnAdded pair as InsertItem for every item already
            // present. An empty collection or a non-Child relationship does nothing.
            if (itemsRelationship == RelationshipKind.Child && collection.Count > 0)
            {
                foreach (T item in this.collection)
                {
                    var parentChild = this.OnAdding(item);
                    this.OnAdded(parentChild, item);
                }
            }
        }

        /// <summary>
        /// Resolution takes three steps. First, GetRealRelationshipKind is applied to the declared
        /// items kind with Reference as the fallback argument. Second, any kind other than None
        /// becomes None for value-type items. Third, Default is replaced by RelationshipHelper's
        /// default for T. For example, T = int with a declared kind of Child resolves to None.
        /// </summary>
        private static RelationshipKind GetRealItemsRelationshipKind(RelationshipInfo relationshipInfo)
        {
            var relationshipKind = relationshipInfo.ItemsRelationship.GetRealRelationshipKind(false, RelationshipKind.Reference);
            if (relationshipKind != RelationshipKind.None && typeof(T).IsValueType)
                relationshipKind = RelationshipKind.None;

            if (relationshipKind == RelationshipKind.Default)
            {
                relationshipKind = RelationshipHelper.GetDefaultRelationship(typeof(T));
            }

            return relationshipKind;
        }

        /// <summary>
        /// Returns false as soon as the visitor returns false, and true otherwise. That includes
        /// the case where items are not children, in which nothing is visited.
        /// </summary>
        bool IAggregatable.VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object? state)
        {
            if (this.itemsRelationship == RelationshipKind.Child)
            {
                if ((options & ChildVisitorOptions.Snapshot) != 0) // Deal with exceptions due to concurrent modifications.
                {
                    List<object> children;
                    // Copies the items, starting again from an empty list whenever enumeration
                    // throws InvalidOperationException. The visitor then runs over the copy, so
                    // visitor calls are not made inside the live enumeration.
                    while (true)
                    {
                        children = new List<object>(collection.Count);
                        try
                        {
                            foreach (var child in collection)
                                children.Add(child!);
                            break;
                        }
                        catch (InvalidOperationException)
                        {
                            continue;
                        }
                    }

                    foreach (var child in children)
                    {
                        if (!visitor(child, this.childInfo, state))
                            return false;
                    }
                }
                else
                {
                    // Without Snapshot, the visitor runs inside the live enumeration of the
                    // collection.
                    foreach (var child in this.collection)
                    {
                        if (!visitor(child, this.childInfo, state))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// These members read from, and subscribe through, whichever implementation advice and
        /// implementorState select.
        /// </summary>
        object? IAggregatable.Parent => this.advice.GetParent(this.implementorState);

        public event EventHandler? ParentChanged
        {
            add => this.advice.AddParentChangedHandler(this.implementorState, value);
            remove => this.advice.RemoveParentChangedHandler(this.implementorState, value);
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            add => this.advice.AddAncestorChangeHandler(this.implementorState, value);
            remove => this.advice.RemoveAncestorChangeHandler(this.implementorState, value);
        }

        RelationshipKind IAggregatable.ParentRelationship => this.advice.GetParentRelationship(this.implementorState);

        /// <summary>
        /// The parent attach runs first, and the items kind is then recomputed from the new
        /// relationship info, so later hooks follow what this parent specifies. ParentSurrogate is
        /// the case Initialize skipped, so existing items are attached now. The parent attach's
        /// result is returned either way.
        /// </summary>
        bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object? attacherState)
        {
            var success = this.advice.AttachToParent(this.implementorState, new AttacherInstance(attacherState, attacher), relationshipInfo);
            this.itemsRelationship = GetRealItemsRelationshipKind(relationshipInfo);

            if (this.advice.GetParentRelationship(this.implementorState) == RelationshipKind.ParentSurrogate)
                this.AddAllChildren();

            return success;
        }

        bool IAttachable.DetachFromParent()
        {
            // Children are detached before this node leaves its parent, while its relationship
            // still reads ParentSurrogate.
            if (this.advice.GetParentRelationship(this.implementorState) == RelationshipKind.ParentSurrogate && this.itemsRelationship == RelationshipKind.Child && collection.Count > 0)
            {
                // In our own parent is a surrogate, detach all children because otherwise they would remain attached to a surrogate.

                foreach (T item in collection)
                {
                    var parentChild = this.OnRemoving(item);
                    this.OnRemoved(parentChild, item);
                }
            }

            return this.advice.DetachFromParent(this.implementorState);
        }

        void IAttachable.OnDeserialization(object? sender)
        {
            // Do nothing.
        }

        void IAggregatableEventRaiser.OnAncestorChanged(AncestorChangedEventArgs args)
        {
            this.impl.OnAncestorChanged(args);
        }

        /// <summary>
        /// Raises the impl's own ParentChanged first. It then passes the event to the first
        /// IAggregatableDependentAdvice on the collection, together with the rest of the chain, so
        /// that advice can continue it.
        /// </summary>
        void IAggregatableEventRaiser.OnParentChanged()
        {
            this.impl.OnParentChanged();

            var enumerator = GetClients();
            if ( enumerator.HasValue )
                enumerator.Current.OnParentChanged(enumerator.GetNext());
        }

        /// <summary>
        /// The child arrives as object and is cast back to T for the dependent advice. Only the
        /// first client is called directly, with the remaining enumerator.
        /// </summary>
        void IAggregatableEventRaiser.OnChildAttached(object child, ChildInfo childInfo)
        {
            var enumerator = GetClients();
            if ( enumerator.HasValue)
                enumerator.Current.OnChildAttached((T) child, enumerator.GetNext());
        }

        void IAggregatableEventRaiser.OnChildDetached(object child, ChildInfo childInfo)
        {
            var enumerator = GetClients();
            if ( enumerator.HasValue)
                enumerator.Current.OnChildDetached((T) child, enumerator.GetNext());
        }

        /// <summary>
        /// OnAdding runs before the insert goes down the chain, and OnAdded runs after it with
        /// OnAdding's result as the parent argument.
        /// </summary>
        public override void InsertItem(int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            var parent = this.OnAdding(item);
            base.InsertItem(index, item, nextAdvices);
            this.OnAdded(parent, item);
        }

        /// <summary>
        /// Every item goes through OnAdding before the batch insert, but only the value returned
        /// for the last item is kept in parent and passed to each OnAdded call. With an empty
        /// array, nothing is notified.
        /// </summary>
        public override void InsertMany(int index, T[] itemsToAdd, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            object? parent = null;
            foreach (var item in itemsToAdd)
                parent = this.OnAdding(item);

            base.InsertMany(index, itemsToAdd, nextAdvices);

            foreach (var item in itemsToAdd)
                this.OnAdded(parent, item);
        }

        /// <summary>
        /// Returns null without calling the implementation when items are not children. OnAdded
        /// makes the same check, so both steps act or neither does.
        /// </summary>
        private object? OnAdding(T item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                return this.advice.OnAdding(this.implementorState, item!, childInfo);
            else
                return null;
        }

        private void OnAdded(object? parent, T item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                this.advice.OnChildAttached(this.implementorState, parent, item!, childInfo);
        }

        /// <summary>
        /// Same bracketing as InsertItem: OnRemoving runs before removal and OnRemoved runs after
        /// it with OnRemoving's result.
        /// </summary>
        public override void RemoveItem(int index, T item, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            var parent = this.OnRemoving(item);
            base.RemoveItem(index, item, nextAdvices);
            this.OnRemoved(parent, item);
        }

        /// <summary>
        /// As in InsertMany, only the last OnRemoving result reaches every OnRemoved call.
        /// </summary>
        public override void RemoveMany(int index, T[] itemsToRemove, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            object? parent = null;
            foreach (var item in itemsToRemove)
                parent = this.OnRemoving(item);

            base.RemoveMany(index, itemsToRemove, nextAdvices);
            
            foreach (var item in itemsToRemove)
                this.OnRemoved(parent, item);
        }

        private object? OnRemoving(T item)
        {
            if (this.itemsRelationship == RelationshipKind.Child)
                return this.advice.OnRemoving(this.implementorState, item!, childInfo);
            else
                return null;
        }

        private void OnRemoved(object? parent, T item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                this.advice.OnChildDetached(this.implementorState, parent, item!, childInfo);
        }

        /// <summary>
        /// Both pre-steps run before the replacement, the new item's first. Afterwards the old item
        /// is detached before the new one is attached, and each post-step receives the value from
        /// its own pre-step.
        /// </summary>
        public override void SetItem(int index, T item, T oldItem, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            var parent = this.OnAdding(item);
            var oldParent = this.OnRemoving(oldItem);
            base.SetItem(index, item, oldItem, nextAdvices);
            this.OnRemoved(oldParent, oldItem);
            this.OnAdded(parent, item);
        }

        /// <summary>
        /// Enumerates the advices on the collection that implement
        /// IAggregatableDependentAdvice&lt;T&gt;; these receive the child and parent notifications
        /// raised above.
        /// </summary>
        private AdviceEnumerator<IAggregatableDependentAdvice<T>> GetClients()
        {
            return this.Collection.GetAdviceEnumerator<IAggregatableDependentAdvice<T>>();
        }


        /// <summary>
        /// The items are copied with ToArray before the clear, because OnRemoved needs each one and
        /// the collection no longer holds them afterwards. The copy is taken only for Child items,
        /// so otherwise oldItems stays null and no post-step runs. Only the last OnRemoving result
        /// is passed to every OnRemoved call.
        /// </summary>
        public override void ClearItems(AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvices)
        {
            object? parent = null;
            T[]? oldItems = null;
            
            if (itemsRelationship == RelationshipKind.Child)
            {
                oldItems = this.ToArray(nextAdvices);

                foreach (var oldItem in oldItems)
                    parent = this.OnRemoving(oldItem);
            }
            
            base.ClearItems(nextAdvices);
            
            if ( oldItems != null )
            {
                foreach (var oldItem in oldItems)
                    this.OnRemoved(parent, oldItem);
            }
        }

        /// <summary>
        /// Answers IAggregatable, IAggregatableCollection and IAttachable with this object, and
        /// returns null for any other interface.
        /// </summary>
        public override TInterface? QueryInterface<TInterface>() where TInterface : class
        {
            if (typeof(TInterface) == typeof(IAggregatable) ||
                typeof(TInterface) == typeof(IAggregatableCollection) ||
                typeof(TInterface) == typeof(IAttachable))
            {
                return (TInterface) (object) this;
            }
            else
            {
                return null;
            }
        }

        public override int Order => 10;

        public RelationshipKind ItemsRelationship => this.itemsRelationship;

        /// <summary>
        /// A null AggregatableImpl in the payload makes the new advice create and own its
        /// AggregatableImpl.
        /// </summary>
        internal sealed class Factory : ICollectionDynamicAdviceFactory<AggregatableAdvicePayload>
        {
            public IDynamicAdvice Create(IDynamicallyAdvisableCollection collection, AggregatableAdvicePayload payload)
            {
                return new AggregatableCollectionAdvice<T>(collection, payload.RelationshipInfo, payload.AggregatableImpl, payload.AggregatableImplementorState);
            }
        }

        /// <summary>
        /// A stateless singleton, one per closed T. Every member casts its state or target argument
        /// to the advice and forwards the call to that advice's impl field.
        /// </summary>
        [ReflectionBakingExclude]
        private sealed class Attacher :
            // We intentionally DO NOT expose IParentSetter because the Dispose event of the child propagates by calling  
            // its parent which is the collection and not the reference, and therefore, we cannot propagate to the parent
            // automatically when the child is set.
            IAggregatableImpl
        {
            private Attacher()
            { 
            }

            public static readonly Attacher Instance = new Attacher();

            /// <summary>
            /// Reports the advised collection, not the advice object, as the tree node.
            /// </summary>
            object IAttacher.GetNode(object state) => ((AggregatableCollectionAdvice<T>) state).collection;

            void IAttacher.OnChildAttached(object state, object parent, object child, ChildInfo childInfo) 
                => ((AggregatableCollectionAdvice<T>) state).impl.OnChildAttached(parent, child!, childInfo);

            void IAttacher.OnChildDetached(object state, object parent, object child, ChildInfo childInfo) 
                => ((AggregatableCollectionAdvice<T>) state).impl.OnChildDetached(parent, child!, childInfo);

            object? IAttacher.AttachChild(object state, object child, ChildInfo childInfo)
                => ((AggregatableCollectionAdvice<T>)state).impl.AttachChild(child, childInfo);

            object? IAttacher.DetachChild(object target, object child, ChildInfo childInfo)
                => ((AggregatableCollectionAdvice<T>) target).impl.DetachChild(child, childInfo);

            RelationshipKind IAggregatableImpl.GetParentRelationship(object state) => ((AggregatableCollectionAdvice<T>) state).impl.ParentRelationship;

            object? IAggregatableImpl.GetParent(object state) => ((AggregatableCollectionAdvice<T>) state).impl.Parent;

            void IAggregatableImpl.AddParentChangedHandler(object state, EventHandler? onParentChanged)
            {
                ((AggregatableCollectionAdvice<T>) state).impl.ParentChanged += onParentChanged;
            }

            void IAggregatableImpl.RemoveParentChangedHandler(object state, EventHandler? onParentChanged)
            {
                ((AggregatableCollectionAdvice<T>) state).impl.ParentChanged -= onParentChanged;
            }

            void IAggregatableImpl.AddAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged)
            {
                ((AggregatableCollectionAdvice<T>) state).impl.AncestorChanged += onAncestorChanged;
            }

            void IAggregatableImpl.RemoveAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs>? onAncestorChanged)
            {
                ((AggregatableCollectionAdvice<T>) state).impl.AncestorChanged -= onAncestorChanged;
            }

            object? IAggregatableImpl.OnAdding(object state, object item, ChildInfo childInfo)
                => ((AggregatableCollectionAdvice<T>) state).impl.OnAdding(item, childInfo);

            object? IAggregatableImpl.OnRemoving(object state, object item, ChildInfo childInfo)
                => ((AggregatableCollectionAdvice<T>) state).impl.OnRemoving(item, childInfo);

            bool IAggregatableImpl.AttachToParent(object state, AttacherInstance attacher, RelationshipInfo relationship)
                => ((AggregatableCollectionAdvice<T>) state).impl.AttachToParent(attacher, relationship, true);

            bool IAggregatableImpl.DetachFromParent(object state)
                => ((AggregatableCollectionAdvice<T>) state).impl.DetachFromParent();
        }
    }

  
}
