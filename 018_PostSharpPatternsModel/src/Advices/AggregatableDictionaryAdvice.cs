/*
 * Gives the values of a dynamically advised dictionary the same tree treatment that the collection
 * advice gives list items. While the items relationship resolves to Child, each value is attached
 * to the dictionary as a child on add, set and initialization, and detached on remove, set, clear
 * and surrogate detach. Keys never reach the tree or the visitors. Each dictionary call is
 * bracketed by an OnAdding or OnRemoving step before it goes down the advice chain and an
 * OnChildAttached or OnChildDetached step after it. Tree operations go either to a
 * payload-supplied IAggregatableImpl with its state, or to an owned AggregatableImpl reached
 * through the Attacher singleton with this advice as state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.Advices
{
    /// <summary>
    /// Acts as the dictionary's IAggregatable node, with every parent, event and relationship query
    /// routed through advice and implementorState.
    /// </summary>
    internal sealed class AggregatableDictionaryAdvice<TKey,TValue> : 
        DictionaryDynamicAdvice<TKey,TValue>,
        IAggregatableCollection,
        IAttachable,
        IAggregatableEventRaiser
    {
        /// <summary>
        /// Only Child activates the hooks and VisitChildren. AttachToParent reassigns the value,
        /// and volatile makes that write visible to hooks running on other threads.
        /// </summary>
        private volatile RelationshipKind itemsRelationship;
        private readonly IDynamicallyAdvisableDictionary dictionary;
        /// <summary>
        /// Assigned only when the payload has no IAggregatableImpl; the Attacher and the
        /// event-raiser members read it.
        /// </summary>
        private AggregatableImpl impl;
        /// <summary>
        /// Every aggregation call goes to advice with implementorState as its first argument.
        /// Without a payload implementation, these are the Attacher singleton and this advice.
        /// </summary>
        private readonly IAggregatableImpl advice;
        private readonly object implementorState;
        /// <summary>
        /// Describes each value as a child named "Item" of type TValue, reused for every attach,
        /// detach and visitor call.
        /// </summary>
        private readonly ChildInfo childInfo;

        /// <summary>
        /// The argument must be an IDynamicallyAdvisableDictionary, or the cast below throws
        /// InvalidCastException. The child info keeps the outer Relationship and propagation flag
        /// but carries the resolved items kind.
        /// </summary>
        private AggregatableDictionaryAdvice(IQueryInterface dictionary, RelationshipInfo relationshipInfo, IAggregatableImpl? impl, object? implementorState) : base(dictionary)
        {            
            this.itemsRelationship = GetRealItemsRelationshipKind(relationshipInfo);
            childInfo = new ChildInfo("Item", typeof(TValue), new RelationshipInfo(relationshipInfo.Relationship, this.itemsRelationship, relationshipInfo.PropagateBehaviorsToItems, relationshipInfo.PropagateBehaviorsToItems));

            this.dictionary = (IDynamicallyAdvisableDictionary)dictionary;

            if (impl != null)
            {
                this.advice = impl;
                this.implementorState = implementorState!;
            }
            else
            {
                this.impl = new AggregatableImpl(dictionary, new AttacherInstance(this, Attacher.Instance), this, relationshipInfo.Relationship.GetRealRelationshipKind(true, this.itemsRelationship));
                this.advice = Attacher.Instance;
                this.implementorState = this;
            }
        }

        /// <summary>
        /// Attaches existing values now unless the parent relationship is ParentSurrogate; in that
        /// case AttachToParent attaches them after the surrogate is connected.
        /// </summary>
        public override void Initialize(IQueryInterface parent1, AdviceEnumerator<IDynamicAdvice> nextAdvice)
        {
            if (this.advice.GetParentRelationship(this.implementorState) != RelationshipKind.ParentSurrogate)
                this.AddAllChildren();
        }

        /// <summary>
        /// Values are read through the non-generic IDictionary.Values and cast to TValue. An empty
        /// dictionary or a non-Child kind attaches nothing.
        /// </summary>
        private void AddAllChildren()
        {
            if (itemsRelationship == RelationshipKind.Child && dictionary.Count > 0)
            {
                foreach (TValue item in ((IDictionary)this.dictionary).Values)
                {
                    var parentChild = this.OnAdding(item);
                    this.OnAdded(parentChild, item);
                }
            }
        }

        /// <summary>
        /// Only the value type is considered, never TKey. A value-type TValue forces None before
        /// Default is resolved, so for example a TValue of int always ends as None.
        /// </summary>
        private static RelationshipKind GetRealItemsRelationshipKind(RelationshipInfo relationshipInfo)
        {
            var relationshipKind = relationshipInfo.ItemsRelationship.GetRealRelationshipKind(false, RelationshipKind.Reference);
            if (relationshipKind != RelationshipKind.None && typeof(TValue).IsValueType)
                relationshipKind = RelationshipKind.None;

            if (relationshipKind == RelationshipKind.Default)
            {
                relationshipKind = RelationshipHelper.GetDefaultRelationship(typeof(TValue));
            }

            return relationshipKind;
        }

        public override int Order => 10;

        /// <summary>
        /// Returns this object for IAggregatable, IAggregatableCollection or IAttachable, and null
        /// for anything else.
        /// </summary>
        public override TInterface? QueryInterface<TInterface>() where TInterface : class
        {
            if (typeof(TInterface) == typeof(IAggregatable) ||
                typeof(TInterface) == typeof(IAggregatableCollection) ||
                typeof(TInterface) == typeof(IAttachable))
            {
                return (TInterface)(object) this;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// OnAdding runs before the add goes down the chain, and its result is passed to OnAdded
        /// after the value is stored. The key plays no part in the bookkeeping.
        /// </summary>
        public override void AddItem(TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices)
        {
            var parent = this.OnAdding(value);
            base.AddItem(key, value, nextAdvices);
            this.OnAdded(parent, value);
        }

        /// <summary>
        /// Returns null without calling the implementation unless values are children; OnAdded
        /// checks the same condition.
        /// </summary>
        private object? OnAdding(TValue item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                return this.advice.OnAdding(this.implementorState, item!, childInfo);
            else
                return null;
        }

        private void OnAdded(object? parent, TValue item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                this.advice.OnChildAttached(this.implementorState, parent, item!, childInfo);
        }

        /// <summary>
        /// OnRemoving runs before removal and OnRemoved runs afterwards with OnRemoving's result.
        /// </summary>
        public override void RemoveItem(TKey key, TValue value, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices)
        {
            var parent = this.OnRemoving(value);
            base.RemoveItem(key, value, nextAdvices);
            this.OnRemoved(parent, value);
        }

        private object? OnRemoving(TValue item)
        {
            if (this.itemsRelationship == RelationshipKind.Child)
                return this.advice.OnRemoving(this.implementorState, item!, childInfo);
            else
                return null;
        }

        private void OnRemoved(object? parent, TValue item)
        {
            if (itemsRelationship == RelationshipKind.Child)
                this.advice.OnChildDetached(this.implementorState, parent, item!, childInfo);
        }

        /// <summary>
        /// The new value's OnAdding and the old value's OnRemoving both run before the replacement.
        /// Afterwards the old value is detached first and the new one is attached, each with the
        /// result of its own pre-step.
        /// </summary>
        public override void SetItem(TKey key, TValue value, TValue oldValue, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices)
        {
            var parent = this.OnAdding(value);
            var oldParent = this.OnRemoving(oldValue);
            base.SetItem(key, value, oldValue, nextAdvices);
            this.OnRemoved(oldParent, oldValue);
            this.OnAdded(parent, value);
        }

        /// <summary>
        /// The pairs are copied from the next advice in the chain before clearing, since afterwards
        /// they are gone. This happens only for Child values, so otherwise oldItems stays null and
        /// nothing is detached. Only the last OnRemoving result is passed to each OnRemoved call.
        /// </summary>
        public override void ClearItems(AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvices)
        {
            object? parent = null;
            KeyValuePair<TKey, TValue>[]? oldItems = null;

            if (itemsRelationship == RelationshipKind.Child)
            {
                oldItems = nextAdvices.Current.ToArray(nextAdvices.GetNext());

                foreach (var oldItem in oldItems)
                    parent = this.OnRemoving(oldItem.Value);
            }

            base.ClearItems(nextAdvices);

            if (oldItems != null)
            {
                foreach (var oldItem in oldItems)
                    this.OnRemoved(parent, oldItem.Value);
            }
        }

        /// <summary>
        /// Lists the dictionary's IAggregatableDependentAdvice&lt;TValue&gt; advices, which receive
        /// the child notifications below.
        /// </summary>
        private AdviceEnumerator<IAggregatableDependentAdvice<TValue>> GetClients()
        {
            return this.Dictionary.GetAdviceEnumerator<IAggregatableDependentAdvice<TValue>>();
        }

        /// <summary>
        /// Returns false as soon as the visitor returns false, and true otherwise, including when
        /// values are not children and nothing is visited.
        /// </summary>
        bool IAggregatable.VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object? state)
        {
            if (this.itemsRelationship == RelationshipKind.Child)
            {
                if ((options & ChildVisitorOptions.Snapshot) != 0) // Deal with exceptions due to concurrent modifications.
                {
                    List<TValue> children;
                    // Copies the values, restarting with an empty list whenever enumeration throws
                    // InvalidOperationException, so the visitor later runs over a copy rather than
                    // inside the live enumeration.
                    while(true)
                    {
                        children = new List<TValue>(dictionary.Count);
                        try
                        {
                            foreach (var child in ((IDictionary)this.dictionary).Values)
                                children.Add((TValue)child!);
                            break;
                        }
                        catch (InvalidOperationException)
                        {
                            continue;
                        }
                    }

                    foreach (var child in children)
                    {
                        if (!visitor(child!, this.childInfo, state))
                            return false;
                    }
                }
                else
                {
                    // Without Snapshot, the visitor runs while the live Values view is being
                    // enumerated.
                    foreach (var child in ((IDictionary)this.dictionary).Values)
                    {
                        if (!visitor(child!, this.childInfo, state))
                            return false;
                    }
                }
            }

            return true;
        }

        object? IAggregatable.Parent => this.advice.GetParent(this.implementorState);

        event EventHandler? IAggregatable.ParentChanged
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
        /// relationship info. If the node is a surrogate child, the values Initialize skipped are
        /// attached now. The parent attach's result is returned.
        /// </summary>
        bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object? attacherState)
        {
            var success = this.advice.AttachToParent(this.implementorState, new AttacherInstance(attacherState, attacher), relationshipInfo);
            this.itemsRelationship = GetRealItemsRelationshipKind(relationshipInfo);

            if (this.advice.GetParentRelationship(this.implementorState) == RelationshipKind.ParentSurrogate)
                this.AddAllChildren();

            return success;
        }

        /// <summary>
        /// Detaches every value before leaving the parent, while the relationship still reads
        /// ParentSurrogate.
        /// </summary>
        bool IAttachable.DetachFromParent()
        {
            if ( this.advice.GetParentRelationship(this.implementorState) == RelationshipKind.ParentSurrogate && this.itemsRelationship == RelationshipKind.Child && dictionary.Count > 0)
            {
                // In our own parent is a surrogate, detach all children because otherwise they would remain attached to a surrogate.

                foreach (TValue item in ((IDictionary)this.dictionary).Values)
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
        /// Only raises the impl's event; unlike the collection advice, no dependent advice is
        /// notified of a parent change.
        /// </summary>
        void IAggregatableEventRaiser.OnParentChanged()
        {
            this.impl.OnParentChanged();
        }

        /// <summary>
        /// Casts the child back to TValue and calls only the first dependent advice, passing it the
        /// rest of the chain.
        /// </summary>
        void IAggregatableEventRaiser.OnChildAttached(object child, ChildInfo childInfo)
        {
            var enumerator = GetClients();
            if (enumerator.HasValue)
                enumerator.Current.OnChildAttached((TValue)child, enumerator.GetNext());
        }
        void IAggregatableEventRaiser.OnChildDetached(object child, ChildInfo childInfo)
        {
            var enumerator = GetClients();
            if (enumerator.HasValue)
                enumerator.Current.OnChildDetached((TValue)child, enumerator.GetNext());
        }

        RelationshipKind IAggregatableCollection.ItemsRelationship => this.itemsRelationship;

        /// <summary>
        /// A null AggregatableImpl in the payload makes the advice create and own its
        /// AggregatableImpl.
        /// </summary>
        internal sealed class Factory : IDictionaryDynamicAdviceFactory<AggregatableAdvicePayload>
        {
            public IDynamicAdvice Create(IDynamicallyAdvisableDictionary dictionary, AggregatableAdvicePayload payload)
            {
                return new AggregatableDictionaryAdvice<TKey,TValue>(dictionary, payload.RelationshipInfo, payload.AggregatableImpl, payload.AggregatableImplementorState);
            }
        }

        /// <summary>
        /// A stateless singleton per closed TKey and TValue. Each member casts its state argument
        /// to the advice and forwards the call to that advice's impl.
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
            /// The tree node reported is the advised dictionary, not the advice object.
            /// </summary>
            object IAttacher.GetNode(object state) => ((AggregatableDictionaryAdvice<TKey, TValue>)state).dictionary;

            void IAttacher.OnChildAttached(object state, object parent, object child, ChildInfo childInfo) 
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.OnChildAttached(parent, child, childInfo);

            void IAttacher.OnChildDetached(object state, object parent, object child, ChildInfo childInfo) 
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.OnChildDetached(parent, child, childInfo);

            object? IAttacher.AttachChild(object state, object child, ChildInfo childInfo) 
                => ((AggregatableDictionaryAdvice<TKey,TValue>)state).impl.AttachChild(child, childInfo);

            object? IAttacher.DetachChild(object target, object child, ChildInfo childInfo) 
                => ((AggregatableDictionaryAdvice<TKey,TValue>) target).impl.DetachChild(child, childInfo);

            RelationshipKind IAggregatableImpl.GetParentRelationship(object state) => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.ParentRelationship;

            object? IAggregatableImpl.GetParent(object state) => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.Parent;

            void IAggregatableImpl.AddParentChangedHandler(object state, EventHandler? onParentChanged)
            {
                ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.ParentChanged += onParentChanged;
            }

            void IAggregatableImpl.RemoveParentChangedHandler(object state, EventHandler? onParentChanged)
            {
                ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.ParentChanged -= onParentChanged;
            }

            void IAggregatableImpl.AddAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged)
            {
                ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.AncestorChanged += onAncestorChanged;
            }

            void IAggregatableImpl.RemoveAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs>? onAncestorChanged)
            {
                ((AggregatableDictionaryAdvice<TKey, TValue>)state).impl.AncestorChanged -= onAncestorChanged;
            }

            object? IAggregatableImpl.OnAdding(object state, object item, ChildInfo childInfo)
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.OnAdding(item, childInfo);

            object? IAggregatableImpl.OnRemoving(object state, object item, ChildInfo childInfo)
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.OnRemoving(item, childInfo);

            bool IAggregatableImpl.AttachToParent(object state, AttacherInstance attacher, RelationshipInfo relationship)
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.AttachToParent(attacher, relationship, true);

            bool IAggregatableImpl.DetachFromParent(object state)
                => ((AggregatableDictionaryAdvice<TKey,TValue>) state).impl.DetachFromParent();
        }

   }
}
