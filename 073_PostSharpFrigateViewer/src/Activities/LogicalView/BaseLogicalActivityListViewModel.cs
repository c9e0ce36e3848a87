/*
 * Adapts the activity list for a logical view: each node maps to its logical activity, an
 * async-context node maps to its first child as the physical node, and default nodes are shown as
 * LogicalViewActivityViewModel rows.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    abstract class BaseLogicalActivityListViewModel : ActivityListViewModel
    {
        protected BaseLogicalActivityListViewModel( INavigationController navigationController ) : base( navigationController )
        {
        }

        /// <summary>
        /// The logical node is read straight from the node's LogicalActivity, whatever the node's
        /// kind.
        /// </summary>
        protected override ActivityModel GetLogicalNode( ActivityModel node )
        {
            return node.LogicalActivity;
        }

        protected override ActivityModel GetPhysicalNode( ActivityModel node )
        {
            // The 'default' activity is the physical node. If it's not a default node, then the
            // physical node is the first segment.

            if (node.ActivityKind.IsAsyncContext())
            {
                return node.FirstChild;
            }
            else
            {
                return node;
            }
        }

        protected override ActivityViewModel CreateDefaultNodeViewModel( ref ActivityNode node )
        {
            return new LogicalViewActivityViewModel( this, ref node );
        }
    }
}
