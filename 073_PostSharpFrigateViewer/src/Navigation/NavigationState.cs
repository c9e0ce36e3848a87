/*
 * Describes one navigation target as an immutable pair of a view identifier and an optional
 * activity within that view. Static factories build logical, thread and index states. Equality and
 * hashing use both fields, so two states built separately for the same view and activity compare
 * equal.
 */
using System;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public class NavigationState : IEquatable<NavigationState>
    {
        protected NavigationState(IViewId viewId, ActivityModel activity = default(ActivityModel))
        {
            this.ViewId = viewId;
            this.Activity = activity;
        }

        [Reference]
        public IViewId ViewId { get; }
        public ActivityModel Activity { get; }

        public string Description
        {
            // Falls back step by step: "null" when there is no activity, then the activity's
            // description text, then the name of its kind when that text is empty.
            get
            {
                if (this.Activity.IsNull)
                {
                    return "null";
                }

                var description = this.Activity.Description.ToString();
                if (!string.IsNullOrEmpty(description))
                {
                    return description;
                }
                else
                {
                    return this.Activity.ActivityKind.ToString();
                }
            }
        }

        public static NavigationState CreateLogicalView(ActivityModel activity)
        {
            return new NavigationState(new LogicalViewId(activity), activity);
        }

        public static NavigationState CreateThreadView(ThreadModel thread)
        {
            // Starts at the root activity's first child, so the root itself is never the selected
            // activity.
            return new NavigationState(new ThreadViewId(thread), thread.RootActivity.FirstChild);
        }

        public static NavigationState CreateThreadView(ThreadModel thread, ActivityModel activity)
        {
            return new NavigationState(new ThreadViewId(thread), activity);
        }

        public static NavigationState CreateThreadView(ActivityModel activity)
        {
            return new NavigationState(new ThreadViewId(activity.Thread), activity);
        }

        public static NavigationState CreateIndexView(IndexModel index)
        {
            // The activity stays at its default value, since an index view has no selected
            // activity.
            return new NavigationState(new IndexViewId(index));
        }

        public override bool Equals( object obj )
        {
            if ( obj is NavigationState other)
                return Equals( other );
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so states that are equal also hash
            // alike.
            return (this.ViewId, this.Activity).GetHashCode();
        }

        public bool Equals(NavigationState other)
        {
            // The view identifiers are compared with Equals, so value equality depends on each
            // IViewId implementation.
            return !ReferenceEquals(other, null) && this.ViewId.Equals(other.ViewId) && this.Activity == other.Activity;
        }

        public static bool operator ==(NavigationState left, NavigationState right)
        {
            // ReferenceEquals makes two nulls equal and keeps this operator from calling itself; a
            // null left with a non-null right gives false.
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(NavigationState left, NavigationState right)
        {
            return !(left == right);
        }
    }
}
