using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model.TypeAdapters;
using System.Globalization;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model.Advices;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Used by the <see cref="AggregatableClientAttribute"/> to store aggregation-related state. Should never
    /// be used on its own.
    /// </summary>
    /// <remarks>
    /// This class is a structure to minimize its memory footprint.
    /// </remarks>
    internal struct AggregatableImpl
    {
        private readonly object instance;
        private readonly AttacherInstance currentAttacher;
        private readonly IAggregatableEventRaiser attachingCallbacks;
        
        /// <summary>
        /// A mutable struct field; a copy of this struct would hold a separate lock, so the
        /// instance must stay stored in place.
        /// </summary>
        private PortableSpinLock spinLock;

        #region Backing fields for events

        private EventHandler<AncestorChangedEventArgs> ancestorChangedEventHandlers;
        private EventHandler parentChangedEventHandlers;
        private EventHandler<AncestorChangedEventArgs> parentAncestorChangedHandler;

        #endregion

        #region States
        private volatile object parent;
        private AttacherInstance parentAttacher;
        /// <summary>
        /// Counts attachments to the same parent; the parent is cleared only when the count returns
        /// to zero. For example, two attaches then one detach leave the count at 1 and the parent
        /// in place.
        /// </summary>
        private int referencesToParent;
        private volatile RelationshipKind parentRelationship;

        #endregion

        #region Instance methods

        public AggregatableImpl(object instance, AttacherInstance currentAttacher, IAggregatableEventRaiser attachingCallbacks, RelationshipKind parentRelationship)
        {
            // Clears every field first, because a struct constructor must assign all fields before
            // using this.
            this = default(AggregatableImpl);
            this.instance = instance;
            this.attachingCallbacks = attachingCallbacks;
            this.currentAttacher = currentAttacher;
            this.parentRelationship = parentRelationship;
        }

        /// <inheritdoc />
        public object Parent => this.parent;

        /// <inheritdoc />
        public RelationshipKind ParentRelationship
        {
            get { return this.parentRelationship; }
        }


        /// <summary>
        /// Detaches the current object from its parent.
        /// </summary>
        public bool DetachFromParent()
        {
            bool isDetached = false;
            bool lockTaken = false;

            try
            {
                // The lock is re-entrant in practice: nested calls on the holding thread skip
                // Enter and leave release to the outer caller.
                if (!spinLock.IsHeldByCurrentThread)
                {
                    spinLock.Enter(ref lockTaken);
                }

                this.referencesToParent--;

                if ( this.referencesToParent == 0 )
                {
                    // 'isDetached' must be false if 'referencesToParent' is non-zero.
                    isDetached = true;

                    if ( this.parent != null && this.ancestorChangedEventHandlers != null )
                    {
                        this.parent.QueryInterface<IAggregatable>(true).AncestorChanged -= this.parentAncestorChangedHandler;
                    }

                    this.parent = null;
                    this.parentAttacher = AttacherInstance.Null;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit();
                }
            }

            // Events are raised after the lock is released, so handlers can call back into this
            // object.
            if ( isDetached )
            {
                this.RaiseParentChanged();
                this.RaiseAncestorChanged();
                
                return true;
            }

            return false;

        }


        /// <summary>
        /// Attaches or re-attaches the current object to a parent.
        /// </summary>
        /// <param name="attacher">An attacher instance providing functions to fetch the object node and to attach or detach children.</param>
        /// <param name="defaultToSurrogate">Indicates that if the relationship is <see cref="RelationshipKind.Default"/>,
        ///                      it should be converted to <see cref="RelationshipKind.ParentSurrogate"/>.</param>
        /// <param name="relationship">Information about the relationship to the parent.</param>
        public bool AttachToParent(AttacherInstance attacher, RelationshipInfo relationship, bool defaultToSurrogate)
        {
            // The requested relationship must include every flag of the current kind; otherwise
            // the request contradicts how this object was created.
            if ((relationship.Relationship & this.parentRelationship) != parentRelationship)
                throw new AssertionFailedException();

            return this.AttachToParent(attacher, relationship.Relationship.GetRealRelationshipKind(defaultToSurrogate, relationship.ItemsRelationship));

        }


        /// <summary>
        /// Attaches or re-attaches the current object to a parent.
        /// </summary>
        /// <param name="attacher">An attacher instance providing functions to fetch the object node and to attach or detach children.</param>
        /// <param name="relationship">A <see cref="RelationshipKind"/>.</param>
        private bool AttachToParent(AttacherInstance attacher, RelationshipKind relationship)
        {
            bool isAttached = false;
            bool lockTaken = false;

            try
            {
                if (!spinLock.IsHeldByCurrentThread)
                {
                    spinLock.Enter(ref lockTaken);
                }

                // A second attachment must use the same relationship kind as the live one.
                if (this.referencesToParent > 0 && this.ParentRelationship != relationship)
                {
                    throw new InvalidOperationException("The child is already attached to a parent with a different kind of relationship.");
                }
                var newParent = attacher.InterfaceImplementation.GetNode(attacher.State);

                // Value types are exempt, since each copy can sit in a different parent.
                if (this.parent != null && this.parent != newParent && !ReflectionApiWrapper.IsValueType(this.instance.GetType()))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "The object has already been attached to a different parent."));
                }

                if (newParent != null && newParent != this.parent)
                {
                  
                    // Walks up from the new parent; if this instance is reached, attaching would
                    // make it its own ancestor.
                    for (object iai = newParent; iai != null; iai = iai.QueryInterface<IAggregatable>(true).Parent)
                    {
                        if (iai == this.instance)
                        {
                            throw new InvalidOperationException("This operation would create a cycle in the parental relationship.");
                        }
                    }
                }

                // On the first switch to surrogate, existing children are detached from this
                // object and handed on to the real parent.
                if (relationship == RelationshipKind.ParentSurrogate && this.parentRelationship != RelationshipKind.ParentSurrogate)
                {
                    var rootSurrogateChildren = new List<object>();
                    var rootSurrogateChildrenInfo = new List<ChildInfo>();

                    instance.QueryInterface<IAggregatable>(true)
                             .VisitChildren((child, childInfo, state) =>
                             {
                                 IAttachable attachable = child.QueryInterface<IAttachable>();
                                 // Children that are not attachable, or that already have a
                                 // parent, are collected for detaching.
                                 if (attachable == null || attachable.Parent != null)
                                 {
                                     rootSurrogateChildren.Add(child);
                                     rootSurrogateChildrenInfo.Add(childInfo);
                                 }
                                 return true;
                             }, ChildVisitorOptions.None, null);

                    // Detach all these children
                    for (int i = 0; i < rootSurrogateChildren.Count; i++)
                    {
                        object detachedParent = this.OnRemoving(rootSurrogateChildren[i], rootSurrogateChildrenInfo[i]);
                        this.OnChildDetached(detachedParent, rootSurrogateChildren[i], rootSurrogateChildrenInfo[i]);
                    }
                }

                this.parentRelationship = relationship;

                this.referencesToParent++;

                // Parent fields and ancestor subscription change only on the first reference;
                // later attaches only raise the count.
                if (this.referencesToParent == 1)
                {
                    isAttached = true;

                    IAggregatable parentAggregatable = null;
                    // The ancestor subscription to the old parent exists only while local handlers
                    // are registered, so it is dropped only in that case.
                    if (this.parent != null && this.ancestorChangedEventHandlers != null)
                    {
                        // Keep the old parent for later unsubscription
                        parentAggregatable = this.parent.QueryInterface<IAggregatable>(true);
                        parentAggregatable.AncestorChanged -= this.parentAncestorChangedHandler;
                    }

                    this.parent = newParent;
                    this.parentAttacher = attacher;

                    if (newParent != null && this.ancestorChangedEventHandlers != null)
                    {
                        if (parentAggregatable == null)
                            parentAggregatable = this.parent.QueryInterface<IAggregatable>(true);
                        parentAggregatable.AncestorChanged += this.parentAncestorChangedHandler = this.OnParentAncestorChanged;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    spinLock.Exit( true );
                }
            }

            if (isAttached)
            {
                this.RaiseParentChanged();
                this.RaiseAncestorChanged();

                return true;
            }

            return false;

        }

        /// <summary>
        /// Method that must be invoked by the <see cref="AncestorChanged"/> event.
        /// </summary>
        /// <param name="args">An instance of <see cref="AncestorChangedEventArgs"/> containing event data.</param>
        public void OnAncestorChanged(AncestorChangedEventArgs args = null)
        {

            // While sender is a direct descendant of the message source, we need to raise change events on all descendant objects.
            var handler = this.ancestorChangedEventHandlers;
            if (handler != null)
            {
                if (args == null)
                {
                    args = new AncestorChangedEventArgs(this.instance);
                }
                handler(this.instance, args);
            }
        }


        /// <summary>
        /// Method that must be invoked by the <see cref="ParentChanged"/> event.
        /// </summary>
        public void OnParentChanged()
        {

            // While sender is a direct descendant of the message source, we need to raise change events on all descendant objects.
            var handler = this.parentChangedEventHandlers;
            if (handler != null)
            {
                handler(this.instance, EventArgs.Empty);
            }
        }

        /// <inheritdoc />
        public event EventHandler ParentChanged
        {
            add
            {
                bool lockTaken = false;
                try
                {
                    if (!spinLock.IsHeldByCurrentThread)
                    {
                        spinLock.Enter(ref lockTaken);
                    }
                    this.parentChangedEventHandlers += value;
                }
                finally
                {
                    if (lockTaken)
                    {
                        spinLock.Exit( true );
                    }
                }
            }
            remove
            {
                bool lockTaken = false;
                try
                {
                    if (!spinLock.IsHeldByCurrentThread)
                    {
                        spinLock.Enter(ref lockTaken);
                    }
                    this.parentChangedEventHandlers -= value;
                }
                finally
                {
                    if (lockTaken )
                    {
                        spinLock.Exit( true );
                    }
                }
            }
        }

        /// <inheritdoc />
        public event EventHandler<AncestorChangedEventArgs> AncestorChanged
        {
            add
            {
                bool lockTaken = false;
                try
                {
                    if (!spinLock.IsHeldByCurrentThread)
                    {
                        spinLock.Enter(ref lockTaken);
                    }
                    // The object subscribes to the parent's AncestorChanged only when the first
                    // local handler arrives, so idle objects keep no links to their parents.
                    if (this.ancestorChangedEventHandlers == null && this.parent != null)
                    {
                        this.parent.QueryInterface<IAggregatable>(true).AncestorChanged += this.parentAncestorChangedHandler = this.OnParentAncestorChanged;
                    }
                    this.ancestorChangedEventHandlers += value;

                }
                finally
                {
                    if (lockTaken)
                    {
                        spinLock.Exit( true );
                    }
                }
            }
            remove
            {
                bool lockTaken = false;
                try
                {
                    if (!spinLock.IsHeldByCurrentThread)
                    {
                        spinLock.Enter(ref lockTaken);
                    }
                    this.ancestorChangedEventHandlers -= value;

                    // The subscription to the parent is dropped when the last local handler is
                    // removed, matching the add accessor.
                    if (this.ancestorChangedEventHandlers == null && this.parent != null)
                    {
                        this.parent.QueryInterface<IAggregatable>(true).AncestorChanged -= this.parentAncestorChangedHandler;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        spinLock.Exit();
                    }
                }
            }
        }

        private void OnParentAncestorChanged(object sender, AncestorChangedEventArgs e)
        {
            this.RaiseAncestorChanged(e);
        }

        private void RaiseAncestorChanged(AncestorChangedEventArgs args = null)
        {
            // When an event raiser is supplied, raising goes through it so overrides on the owning
            // type run; otherwise local handlers are called directly.
            if (this.attachingCallbacks != null)
            {
                this.attachingCallbacks.OnAncestorChanged(args);
            }
            else
            {
                this.OnAncestorChanged(args);
            }
        }

        private void RaiseParentChanged()
        {
            if (this.attachingCallbacks != null)
            {
                this.attachingCallbacks.OnParentChanged();
            }
            else
            {
                this.OnParentChanged();
            }
        }




        
        /// <summary>
        /// Method to be invoked before a child is inserted into a collection.
        /// </summary>
        /// <param name="child">The item that is being added to a collection.</param>
        /// <param name="childInfo">Information about the path to the new child.</param>
        /// <returns>
        /// The object that should actually be inserted into the collection. For instance,
        /// if parentship is rejected by the <paramref name="child"/> (because it already has
        /// another parent), the method could return a descendant of the original <paramref name="child"/>.
        /// </returns>
       public object OnAdding( object child, ChildInfo childInfo )
        {
           
            try
            {
                return this.currentAttacher.InterfaceImplementation.AttachChild( this.currentAttacher.State, child, childInfo );
            }
            catch( InvalidOperationException e )
            {
                // The original exception is wrapped with the location name, so the message says
                // which member rejected the value.
                throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "Cannot assign the value to {0}: {1}", childInfo.LocationName, e.Message), e );
            }
            
        }

        internal static bool AttachChild(
            object item,
            RelationshipInfo relationshipInfo,
            IAttacher attacher,
            object attacherState)
        {
            if (item == null)
                return false;
 

            IAttachable attachable = item.QueryInterface<IAttachable>();

            if ( attachable == null )
            {
                // Tries to add advice so the item becomes attachable; if it still is not, a type
                // adapter handles it.
                AggregatableServices.Advice(item, relationshipInfo, false);
                attachable = item.QueryInterface<IAttachable>();
            }

            if ( attachable != null )
            {
                return attachable.AttachToParent( relationshipInfo, attacher, attacherState );        
            }

            return TypeAnalyzer.Instance.GetTypeAdapter( item.GetType() ).AttachToParent(item, relationshipInfo, attacher, attacherState );
        }


        /// <summary>
        /// Attaches a child to the current object, or delegates the request to the real parent when the current object is not a child of its parent.
        /// </summary>
        /// <param name="item">The child.</param>
        /// <param name="childInfo">Information about the path to the child.</param>
        /// <returns>The object to which the child has been attached, or null if it has not been attached.</returns>
        public object AttachChild(object item, ChildInfo childInfo)
        {
            if (item == null)
                return null;

            bool lockTaken = false;

            try
            {
                if (!this.spinLock.IsHeldByCurrentThread)
                {
                    this.spinLock.Enter(ref lockTaken);
                }

                // This object is actually not our parent, so it will have to delegate the request to the real parent.
                if (this.ParentRelationship != RelationshipKind.Child)
                {
                    if (this.parent != null)
                    {
                        return this.parentAttacher.InterfaceImplementation.AttachChild(this.parentAttacher.State, item, childInfo);
                    }
                    else
                    {
                        return instance;
                    }
                }

                if (AttachChild(item, childInfo.RelationshipInfo, this.currentAttacher.InterfaceImplementation, this.currentAttacher.State))
                {
                    return instance;
                }

                return null;
            }
            finally
            {
                if (lockTaken)
                {
                    this.spinLock.Exit();
                }
            }

        }


        /// <summary>
        /// Method to be invoked before a child is removed from the collection.
        /// </summary>
        /// <param name="item">The item that is being removed from the collection.</param>
        /// <param name="childInfo">Path to the node being removed with respect to the root of this aggregatable object.</param>
        /// <returns>
        /// The objects that should actually be removed from the collection.
        /// </returns>
        public object OnRemoving(object item, ChildInfo childInfo)
        {
            try
            {
                return this.currentAttacher.InterfaceImplementation.DetachChild(this.currentAttacher.State, item, childInfo);
            }
            catch( InvalidOperationException e )
            {
                throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "Cannot remove the value of {0}: {1}", childInfo.LocationName, e.Message ), e );
            }
        }

        internal static bool DetachChild( object item, object itemParent, RelationshipInfo relationshipInfo )
        {
            IAttachable attachable = item.QueryInterface<IAttachable>();

            if (attachable != null)
            {
                // An unattached value type was never attached, so detaching it does nothing and
                // returns false.
                if (attachable.Parent == null && ReflectionApiWrapper.IsValueType(item.GetType()))
                {
                    return false;
                }

                // Detaching is allowed only from the parent recorded on the child.
                if (itemParent != attachable.Parent)
                {
                    throw new InvalidOperationException("Attempting to detach a child from incorrect parent.");
                }

                bool detached = attachable.DetachFromParent();
                if (detached)
                {
                    // When the attachable is a separate advice object rather than the item itself,
                    // the collection advices are removed so the item no longer attaches its items.
                    if(!ReferenceEquals(attachable, item))
                    {
                        // Remove collection advice if this instance is being detached
                        IDynamicallyAdvisable advisable = item as IDynamicallyAdvisable;
                        if (advisable != null)
                        {
                            advisable.Unadvise(typeof(AggregatableCollectionAdvice<>));
                            advisable.Unadvise(typeof(AggregatableDictionaryAdvice<,>));
                            advisable.Unadvise(typeof(AggregatableHashSetAdvice<>));
                        }
                    }

                    return true;
                }

                return false;

            }

            return TypeAnalyzer.Instance.GetTypeAdapter(item.GetType()).DetachFromParent(item, itemParent, relationshipInfo);
        }


        /// <summary>
        /// Detaches a child from the current object, or delegates the request to the parent attacher when the current object is not a child of its parent.
        /// </summary>
        /// <param name="item">The child.</param>
        /// <param name="childInfo">Information about the path to the child.</param>
        /// <returns>The object from which the child has been detached, or null if it has not been detached.</returns>
        public object DetachChild(object item, ChildInfo childInfo)
        {
            if (item == null)
                return null;

            object actualParent = instance;

            // Only non-Child relationships read the parent under the lock and pass the request on;
            // a real Child detaches directly from this instance.
            if (this.parentRelationship != RelationshipKind.Child)
            {
                bool lockTaken = false;
                AttacherInstance currentParentAttacher;
                try
                {
                    if (!this.spinLock.IsHeldByCurrentThread)
                    {
                        this.spinLock.Enter(ref lockTaken);
                    }

                    actualParent = this.parent;
                    currentParentAttacher = this.parentAttacher;
                }
                finally
                {
                    if (lockTaken)
                    {
                        this.spinLock.Exit();
                    }
                }

                // With no parent attacher, the child is detached from the stored parent, which may
                // be null.
                if (!currentParentAttacher.IsNull)
                    return currentParentAttacher.InterfaceImplementation.DetachChild(currentParentAttacher.State, item, childInfo);
            }

            return DetachChild(item, actualParent, childInfo.RelationshipInfo) ? actualParent : null;
        }

        #endregion
        
        /// <inheritdoc />
        public void OnChildAttached(object parent, object child, ChildInfo childInfo)
        {
            if (parent == null)
                return;

            // Callbacks run only on the real parent; other objects forward the notification along
            // the parent attacher chain.
            if (this.instance == parent)
            {
                // This object is actually our parent, so we are supposed to call our method.
                if (attachingCallbacks != null)
                {
                    attachingCallbacks.OnChildAttached(child, childInfo);
                }

            }
            else
            {
                bool lockTaken = false;
                AttacherInstance currentParentAttacher;
                try
                {
                    if (!this.spinLock.IsHeldByCurrentThread)
                    {
                        this.spinLock.Enter(ref lockTaken);
                    }

                    // This object is actually not our parent, so it will have to delegate the request to the real parent.
                    currentParentAttacher = this.parentAttacher;
                }
                finally
                {
                    if (lockTaken)
                    {
                        this.spinLock.Exit();
                    }
                }

                if (!currentParentAttacher.IsNull)
                    currentParentAttacher.InterfaceImplementation.OnChildAttached(currentParentAttacher.State, parent, child, childInfo);
            }
        }

        /// <inheritdoc />
        public void OnChildDetached(object parent, object child, ChildInfo childInfo)
        {
            if (parent == null)
                return;

            if (this.instance == parent)
            {
                // This object is actually our parent, so we are supposed to call our method.
                if (attachingCallbacks != null)
                {
                    attachingCallbacks.OnChildDetached(child, childInfo);
                }

            }
            else
            {
                bool lockTaken = false;
                AttacherInstance currentParentAttacher;
                try
                {
                    if (!this.spinLock.IsHeldByCurrentThread)
                    {
                        this.spinLock.Enter(ref lockTaken);
                    }

                    // This object is actually not our parent, so it will have to delegate the request to the real parent.
                    currentParentAttacher = this.parentAttacher;
                }
                finally
                {
                    if (lockTaken)
                    {
                        this.spinLock.Exit();
                    }
                }

                if (!currentParentAttacher.IsNull)
                    currentParentAttacher.InterfaceImplementation.OnChildDetached(currentParentAttacher.State, parent, child, childInfo);

            }
        }


    }
}
