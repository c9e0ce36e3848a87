using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.ThreadView
{
    internal class ThreadActivityListViewModel : ActivityListViewModel
    {
        private readonly RecordAddress<ThreadRecord> threadRecordAddress;
        private unsafe readonly ThreadRecord* threadRecord;

        public override string Description { get; }

        public override string Caption { get; }

        protected override unsafe int GetChildrenCount( ActivityAddress node )
        {
            if ( node.Activity->ActivityKind == ActivityKind.Await )
            {
                var firstChild = (ActivityAddress) node.Page.GetRecordAddress<ActivityRecord>( node.Activity->NextSibling );
                return firstChild.Activity->ChildrenCount;
            }
            else
            {
                return node.Activity->ChildrenCount;
            }
        }

        protected override ActivityViewModel CreateAwaitNodeViewModel( ref ActivityNode node )
        {
            return new ThreadViewAwaitActivityViewModel( this, ref node );
        }

        protected override unsafe int GetRootsCount()
        {
            return (int) this.threadRecord->ThreadSegmentCount;
        }

        protected override ActivityVirtualEnumerator CreateEnumerator()
        {
            return new ThreadActivityVirtualEnumerator( this, this.threadRecordAddress );
        }
    }
}
