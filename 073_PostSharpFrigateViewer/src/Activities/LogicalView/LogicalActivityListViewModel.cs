using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    internal class LogicalActivityListViewModel : ActivityListViewModel
    {
        private readonly ActivityAddress rootActivity;

        public LogicalActivityListViewModel( ActivityAddress rootActivity, ITabFactory tabFactory )
            : base( tabFactory )
        {
            this.rootActivity = rootActivity;

            this.Initialize();
            this.Caption = rootActivity.GetShortDescription();
            this.Description = rootActivity.Description;

        }

        protected override unsafe int GetChildrenCount( ActivityAddress node )
        {
            if ( node == this.rootActivity )
            {
                // For the root node, we take into account LogicalChildrenCount.
                var logicalChildrenCount = node.Activity->LogicalChildrenCount;

                if ( logicalChildrenCount > 0 )
                {
                    return logicalChildrenCount;
                }
            }

            return base.GetChildrenCount( node );
        }

        protected override ActivityViewModel CreateAwaitNodeViewModel( ref ActivityNode node )
        {
            return new LogicalViewAwaitActivityViewModel( this, ref node );
        }

        protected override int GetRootsCount() => 1;

        protected override ActivityVirtualEnumerator CreateEnumerator()
        {
            return new LogicalActivityVirtualEnumerator( this, this.rootActivity );
        }

        public override string Description { get; }

        public override string Caption { get; }
    }
}
