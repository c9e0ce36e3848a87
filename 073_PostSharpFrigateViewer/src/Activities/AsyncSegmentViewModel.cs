/*
 * Wraps an async-segment activity for the activity list and resolves its extension record from the
 * node when it is built. From that record it finds the logical activity the segment belongs to.
 * That activity is stored as an address on the same page.
 */
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    internal class AsyncSegmentViewModel : ActivityViewModel
    {
        private ActivityAddress logicalActivity;
        /// <summary>
        /// Raw pointer into the mapped record behind segmentExtensionAddress, read through unsafe
        /// code.
        /// </summary>
        private readonly unsafe AsyncActivitySegmentExtensionRecord* segmentExtensionRecord;
        private readonly PostSharp.Frigate.FileFormat.Access.RecordAddress<AsyncActivitySegmentExtensionRecord> segmentExtensionAddress;

        public unsafe AsyncSegmentViewModel( ActivityListViewModel parentList, ref ActivityNode node ) : base( parentList, ref node )
        {
            this.segmentExtensionAddress = node.Activity.AsyncSegmentExtension;
            this.segmentExtensionRecord = (AsyncActivitySegmentExtensionRecord*) this.segmentExtensionAddress.Record;
            // The extension stores LogicalActivity as a page-relative reference, so the segment's
            // own page turns it into a full activity address.
            this.logicalActivity = (ActivityAddress) this.segmentExtensionAddress.Page.GetRecordAddress<ActivityRecord>( this.segmentExtensionRecord->LogicalActivity );
        }
    }
}
