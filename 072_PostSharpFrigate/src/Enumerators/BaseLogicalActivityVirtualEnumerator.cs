using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Enumerators
{
    /// <summary>
    /// Implementation of <see cref="ActivityVirtualEnumerator"/> that return <b>logical</b> activities.
    /// </summary>
    public abstract class BaseLogicalActivityVirtualEnumerator : ActivityVirtualEnumerator
    {
        protected ActivityModel CurrentRootLogicalActivity { get; set; }

        protected void SetCurrentPhysicalActivity(ActivityModel activity)
        {
            Current = activity.ActivityKind.IsAsyncContext() ? activity.FirstChild : activity;
        }

        protected BaseLogicalActivityVirtualEnumerator( IActivityVirtualExpandState expandState ) : base( expandState )
        {
        }

        public override int GetChildrenCount( ActivityModel activity )
        {
            var logicalActivity = activity.LogicalActivity;

            if ( this.AreChildrenIgnored( logicalActivity ) )
            {
                return 0;
            }

            return base.GetChildrenCount( logicalActivity );
        }

        private static ActivityModel GetCanonicalActivity( ActivityModel activity )
        {
            if ( activity.IsNull )
            {
                return ActivityModel.Null;
            }

            if ( activity.ActivityKind.IsAsyncContextSegment() )
            {
                return activity.LogicalActivity.FirstChild;
            }

            return activity;
        }

        public override ActivityModel FindLogicalParent( ActivityModel activity )
        {
            if ( activity.LogicalActivity == this.CurrentRootLogicalActivity )
            {
                return ActivityModel.Null;
            }

            return GetCanonicalActivity( base.FindLogicalParent( activity ) );
        }

        public override ActivityModel FindNextLogicalSibling( ActivityModel activity )
        {
            if ( activity.LogicalActivity == this.CurrentRootLogicalActivity )
            {
                // If it is the current root, there is no sibling.
                return ActivityModel.Null;
            }

            if ( activity.ActivityKind.IsAsyncContextSegment() )
            {
                // If the method activity was in fact a segment...

                var asyncMethodActivity = activity.LogicalActivity;

                if ( activity == asyncMethodActivity.FirstChild && activity != asyncMethodActivity.LastChild && asyncMethodActivity.ExecutionMode == ActivityExecutionMode.Sequential )
                {
                    // When we are asking the succeeding sibling of the first segment, we skip all the next segments.
                    activity = asyncMethodActivity.LastChild;
                }

                if ( activity.Parent.ActivityKind == ActivityKind.Thread )
                {
                    // It make sense to ask for siblings of the async method itself, but it does not make sense to ask for siblings of a thread
                    return ActivityModel.Null;
                }
            }

            var nextSibling = base.FindNextLogicalSibling( activity );

            if ( !nextSibling.IsNull )
            {
                return nextSibling;
            }

            var parent = activity.Parent;

            // When nextSibling is null, its parent may be a segment, in which case we must dig inside the next segment until we find an activity.
            if ( !parent.IsNull && parent.ActivityKind.IsAsyncContextSegment() )
            {
                var nextSegment = parent.AsyncSegmentExtension.NextSegment;

                if ( nextSegment.IsNull )
                {
                    return ActivityModel.Null;
                }

                return this.FindNextVisible( nextSegment.FirstChild );
            }

            return ActivityModel.Null;
        }

        public override ActivityModel FindPreviousLogicalSibling( ActivityModel activity )
        {
            if ( activity.LogicalActivity == this.CurrentRootLogicalActivity )
            {
                // We never go beyond the current root.
                return ActivityModel.Null;
            }

            // Prev sibling may be additionally limited by the threads
            var prevSibling = base.FindPreviousLogicalSibling( activity );
            if ( !prevSibling.IsNull )
            {
                if ( prevSibling.ActivityKind.IsAsyncContextSegment() )
                {
                    // If prevSibling is a segment

                    var prevSiblingAsyncActivity = prevSibling.LogicalActivity;
                    if ( prevSiblingAsyncActivity == this.CurrentRootLogicalActivity )
                    {
                        // We never go beyond the current root.
                        return ActivityModel.Null;
                    }
                    if ( prevSibling == prevSiblingAsyncActivity.LastChild && prevSiblingAsyncActivity.ExecutionMode == ActivityExecutionMode.Sequential )
                    {
                        // When we want preceding siblings of the last segment, we jump to the method activity itself.
                        return prevSiblingAsyncActivity.FirstChild;
                    }
                }
                return prevSibling;
            }

            var parent = activity.Parent;
            if ( !parent.IsNull && parent.ActivityKind.IsAsyncContextSegment() )
            {
                var asyncContextPrecSegment = parent.AsyncSegmentExtension.PreviousSegment;
                if ( asyncContextPrecSegment.IsNull )
                {
                    return ActivityModel.Null;
                }

                return this.FindPreviousVisible( asyncContextPrecSegment.LastChild );
            }

            return ActivityModel.Null;
        }

        public override ActivityModel FindFirstLogicalChild( ActivityModel activity )
        {
            if ( this.AreChildrenIgnored( activity ) )
            {
                return ActivityModel.Null;
            }

            return base.FindFirstLogicalChild( activity );
        }

        public override ActivityModel FindLastLogicalChild( ActivityModel activity )
        {
            if ( this.AreChildrenIgnored( activity ) )
            {
                return ActivityModel.Null;
            }

            return base.FindLastLogicalChild( activity );
        }

        private bool AreChildrenIgnored( ActivityModel activity )
        {
            if ( activity.LogicalActivity == this.CurrentRootLogicalActivity )
            {
                // If it is the current root, we include all children.
                return false;
            }

            return activity.ExecutionMode == ActivityExecutionMode.Parallel;
        }
    }
}
