using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    abstract class BaseLogicalActivityListViewModel : ActivityListViewModel
    {
        protected BaseLogicalActivityListViewModel( INavigationController tabFactory ) : base( tabFactory )
        {
        }

        protected override ActivityAddress GetLogicalNode( ActivityAddress node )
        {
            return node.LogicalActivity;
        }

        protected override ActivityAddress GetPhysicalNode( ActivityAddress node )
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

        protected override ActivityViewModel CreateAwaitNodeViewModel( ref ActivityNode node )
        {
            return new LogicalViewAwaitActivityViewModel( this, ref node );
        }

        protected override ActivityViewModel CreateDefaultNodeViewModel( ref ActivityNode node )
        {
            return new LogicalViewActivityViewModel( this, ref node );
        }
    }
}
