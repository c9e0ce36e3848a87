/*
 * Restricts a virtual tree walk over activities to the subtree under one root activity and hides
 * async boundary activities. The base enumerator's logical navigation is overridden so that the
 * root reports no parent or siblings, which keeps the walk inside the subtree. The root's first
 * and last children are read from its raw child links and passed to FindNextVisible or
 * FindPreviousVisible. Current starts at the root, and Reset sets it back there.
 */
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    public sealed class LogicalActivityVirtualEnumerator : ActivityVirtualEnumerator
    {
        private readonly ActivityAddress rootActivity;

        public LogicalActivityVirtualEnumerator( IActivityVirtualExpandState expandState, ActivityAddress rootActivity ) : base(expandState)
        {
            this.rootActivity = rootActivity;

            // The walk begins on the root itself, so the root is the first node seen.
            this.Current = this.rootActivity;
        }

        public override void Reset()
        {
            base.Reset();
            // Current is set after base.Reset, so the root is the starting point afterwards.
            this.Current = this.rootActivity;
        }


        protected override bool CanMoveToParent( ActivityAddress node )
        {
            // Upward moves stop at the root, so the walk never climbs above it.
            return (ActivityAddress) node.Address != this.rootActivity;
        }

        protected override ActivityAddress FindLogicalParent( ActivityAddress address )
        {
            // Treating the root as parentless ends any logical upward search at the subtree
            // boundary.
            if ( address == this.rootActivity )
                return ActivityAddress.Null;

            return base.FindLogicalParent( address );
        }

        protected override ActivityAddress FindLogicalNextSibling( ActivityAddress address )
        {
            // The root has no siblings here, so sideways moves cannot leave the subtree.
            if ( address == this.rootActivity )
                return ActivityAddress.Null;

            return base.FindLogicalNextSibling( address );
        }

        protected override ActivityAddress FindLogicalPreviousSibling( ActivityAddress address )
        {
            if ( address == this.rootActivity )
                return ActivityAddress.Null;

            return base.FindLogicalPreviousSibling( address );
        }

        protected override ActivityAddress FindLogicalFirstChild( ActivityAddress node )
        {
            if ( node == rootActivity )
            {
                // For the root, the raw first child is passed through FindNextVisible rather than
                // the base lookup.
                return FindNextVisible( node.FirstChild );
            }

            return base.FindLogicalFirstChild( node );
        }

        protected override ActivityAddress FindLogicalLastChild( ActivityAddress address )
        {
            if ( address == rootActivity )
                return FindPreviousVisible( address.LastChild );

            return base.FindLogicalLastChild( address );
        }

        protected override unsafe bool IsHidden ( ActivityAddress node )
        {
            // Only BoundaryAsync activities are hidden; every other kind is shown.
            return node.Activity->ActivityKind == ActivityKind.BoundaryAsync;
        }


    }
}
