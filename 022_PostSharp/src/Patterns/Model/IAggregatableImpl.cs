/*
 * Implements aggregatable behaviour outside the object itself: every member takes a state object,
 * such as the implementor state stored beside it in AggregatableAdvicePayload, so one
 * implementation can serve many objects.
 */
using System;

namespace PostSharp.Patterns.Model
{
    internal interface IAggregatableImpl : IAttacher
    {
        RelationshipKind GetParentRelationship( object state );

        object GetParent( object state );

        void AddParentChangedHandler( object state, EventHandler onParentChanged );

        void RemoveParentChangedHandler( object state, EventHandler onParentChanged );

        void AddAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged );

        void RemoveAncestorChangeHandler( object state, EventHandler<AncestorChangedEventArgs> onAncestorChanged );

        object OnAdding( object state, object item, ChildInfo childInfo );

        object OnRemoving( object state, object item, ChildInfo childInfo );

        /// <summary>
        /// Returns whether attaching succeeded, as IAttachable.AttachToParent does.
        /// </summary>
        bool AttachToParent( object state, AttacherInstance attacher, RelationshipInfo relationship );

        bool DetachFromParent( object state );
    }
}
