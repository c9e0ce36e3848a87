/*
 * Walks activities in logical order, so the segments of an async operation read as one activity.
 * Navigation is bounded by CurrentRootLogicalActivity, which subclasses set before moving. Parent
 * lookups map segments to the first segment of their logical activity. Sibling lookups skip
 * between the first and last segment of default-mode activities. When a segment's children run
 * out, sibling lookups continue into the children of the next or previous segment through the
 * extension record links. Children of nodes marked IgnoreChildren are hidden, except under the
 * current root.
 */
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    public abstract class BaseLogicalActivityVirtualEnumerator : ActivityVirtualEnumerator
    {
        /// <summary>
        /// Logical activity whose tree is being enumerated. Parent and sibling lookups return Null
        /// at its boundary, and its children are never hidden.
        /// </summary>
        protected ActivityAddress CurrentRootLogicalActivity { get; set; }

        protected void SetCurrentPhysicalNode( ActivityAddress node )
        {
            // The 'default' activity is the physical node. If it's not a default node, then the
            // physical node is the first segment.

            if (node.ActivityKind.IsAsyncContext())
            {
                this.Current = node.FirstChild;
            }
            else
            {
                this.Current = node;
            }
        }

        protected BaseLogicalActivityVirtualEnumerator( IActivityVirtualExpandState expandState ) : base( expandState )
        {
        }

        /// <summary>
        /// Counts children of the node's logical activity rather than of the node itself, and
        /// returns 0 when those children are hidden.
        /// </summary>
        public override int GetChildrenCount( ActivityAddress node )
        {
            var logicalParent = node.LogicalActivity;

            if (this.AreChildrenIgnored( logicalParent ))
            {
                return 0;
            }

            return base.GetChildrenCount( logicalParent );
        }

        /// <summary>
        /// Maps any async segment to the first segment of its logical activity, so every segment of
        /// one operation yields the same parent node. A null address stays null.
        /// </summary>
        static ActivityAddress GetCanonicalNode( ActivityAddress address )
        {
            if (address.IsNull)
            {
                return ActivityAddress.Null;
            }

            if (address.ActivityKind.IsAsyncContextSegment())
            {
                return address.LogicalActivity.FirstChild;
            }

            return address;
        }

        /// <summary>
        /// The parent search stops at the current root so enumeration never climbs above it.
        /// </summary>
        protected override ActivityAddress FindLogicalParent( ActivityAddress address )
        {
            if (address.LogicalActivity == this.CurrentRootLogicalActivity)
            {
                return ActivityAddress.Null;
            }
                
            return GetCanonicalNode( base.FindLogicalParent( address ) );
        }

        protected override unsafe ActivityAddress FindLogicalNextSibling( ActivityAddress address )
        {
            if (address.ActivityKind.IsAsyncContextSegment())
            {
                var logicalParent = address.LogicalActivity;
                if (logicalParent == this.CurrentRootLogicalActivity)
                {
                    return ActivityAddress.Null;
                }

                // In Default mode, moving forward from the first segment jumps to the last one.
                // The segments in between are skipped, so the operation shows as its first and
                // last segments only.
                if (address == logicalParent.FirstChild && address != logicalParent.LastChild &&
                    logicalParent.ActivityRecord->ExecutionMode == ActivityExecutionMode.Default)
                {
                    address = logicalParent.LastChild;
                }

                var parent = address.Parent;
                // Segments directly under a conclusion segment have no next sibling in this view.
                if (parent.ActivityKind == ActivityKind.AsyncContextConclusionSegment)
                {
                    return ActivityAddress.Null;
                }
            }

            var nextSibling = base.FindLogicalNextSibling( address );
            if (!nextSibling.IsNull)
            {
                return nextSibling;
            }

            // When a segment's own children are exhausted, the walk follows NextSegment to the
            // next segment. It continues with that segment's first visible child, so the children
            // of consecutive segments read as one list. A missing next segment ends the walk.
            var asyncParent = address.Parent;
            if (!asyncParent.IsNull && asyncParent.ActivityKind.IsAsyncContextSegment())
            {
                var asyncExtension = (AsyncActivitySegmentExtensionRecord*)asyncParent.AsyncSegmentExtension.Record;
                var nextAsyncParentAddress = (ActivityAddress)asyncParent.Page.GetRecordAddress<ActivityRecord>( asyncExtension->NextSegment );

                if (nextAsyncParentAddress.IsNull)
                {
                    return ActivityAddress.Null;
                }
                
                return FindNextVisible( nextAsyncParentAddress.FirstChild );
            }

            return ActivityAddress.Null;
        }

        protected override unsafe ActivityAddress FindLogicalPreviousSibling( ActivityAddress address )
        {
            var previousSibling = base.FindLogicalPreviousSibling( address );
            if (!previousSibling.IsNull)
            {
                if (previousSibling.ActivityKind.IsAsyncContextSegment())
                {
                    var logicalParent = previousSibling.LogicalActivity;
                    if (logicalParent == this.CurrentRootLogicalActivity)
                    {
                        return ActivityAddress.Null;
                    }

                    // Mirrors the forward jump: stepping back onto the last segment of a
                    // Default-mode activity lands on its first segment instead.
                    if (previousSibling == logicalParent.LastChild &&
                        logicalParent.ActivityRecord->ExecutionMode == ActivityExecutionMode.Default)
                    {
                        return logicalParent.FirstChild;
                    }
                }

                return previousSibling;
            }

            // When there is no earlier sibling, the walk continues at the last visible child of
            // the previous segment, or ends with Null when there is none.
            var asyncParent = address.Parent;
            if (!asyncParent.IsNull && asyncParent.ActivityKind.IsAsyncContextSegment())
            {
                var asyncExtension = (AsyncActivitySegmentExtensionRecord*)asyncParent.AsyncSegmentExtension.Record;
                var previousAsyncParentAddress = (ActivityAddress)asyncParent.Page.GetRecordAddress<ActivityRecord>( asyncExtension->PreviousSegment );

                if (previousAsyncParentAddress.IsNull)
                {
                    return ActivityAddress.Null;
                }

                return FindPreviousVisible( previousAsyncParentAddress.LastChild );
            }

            return ActivityAddress.Null;
        }

        /// <summary>
        /// Hidden children make a node look like a leaf to the first-child and last-child lookups.
        /// </summary>
        protected override ActivityAddress FindLogicalFirstChild( ActivityAddress node )
        {
            if (AreChildrenIgnored( node ))
            {
                return ActivityAddress.Null;
            }
            
            return base.FindLogicalFirstChild( node );
        }

        protected override ActivityAddress FindLogicalLastChild( ActivityAddress node )
        {

            if (AreChildrenIgnored( node ))
            {
                return ActivityAddress.Null;
            }

            return base.FindLogicalLastChild( node );
        }
        
        /// <summary>
        /// Any node whose logical activity is the current root keeps its children, even in
        /// IgnoreChildren mode, so an enumerated root is never empty just for that reason.
        /// </summary>
        unsafe bool AreChildrenIgnored( ActivityAddress node )
        {
            if (node.LogicalActivity == this.CurrentRootLogicalActivity)
            {
                return false;
            }

            return node.ActivityRecord->ExecutionMode == ActivityExecutionMode.IgnoreChildren;
        }

    }
}
