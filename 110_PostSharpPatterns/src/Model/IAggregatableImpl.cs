using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Implements the aggregatable aspect. Every object has a reference to a 
    /// unique object implementing this interface. The state of the implementation 
    /// is defined by the object.
    /// </summary>
    interface IAggregatableImpl : IAttacher
    {
        RelationshipKind GetParentRelationship(object state);

        object GetParent(object state);

        void AddParentChangedHandler(object state, EventHandler onParentChanged);

        void RemoveParentChangedHandler(object state, EventHandler onParentChanged);

        void AddAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged);

        void RemoveAncestorChangeHandler(object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged);

        object OnAdding(object state, object item, ChildInfo childInfo);

        object OnRemoving(object state, object item, ChildInfo childInfo);

        /// <summary>
        /// Attaches the object to a parent.
        /// </summary>
        /// <param name="state">A custom state previously returned by <see cref="IAttacher.GetNode"/>.</param>
        /// <param name="attacher">The object to which the current object must be attached; the attacher cannot be <c>null</c>.</param>
        /// <param name="relationship">Information about the relationship of the current object to its parent.</param>
        /// <returns><see langword="true"/> if the current object has been attached to the <paramref name="attacher"/>,
        /// otherwise <see langword="false"/>, which happens when the current object is already attached to another attacher.</returns>
        bool AttachToParent(object state, AttacherInstance attacher, RelationshipInfo relationship);

        bool DetachFromParent(object state);
    }

}
