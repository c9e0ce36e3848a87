/*
 * Walks the root activities listed by an index record, which is a chain of index entries linked by
 * next and previous references, each pointing to an activity record. The base enumerator steps
 * through the expanded descendants of the current root, and only when it has no further row does
 * this class follow the entry chain to the adjacent root. Entry and activity references are
 * resolved through the page of the record that holds them.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    public class IndexedActivityVirtualEnumerator : BaseLogicalActivityVirtualEnumerator
    {
        private readonly RecordAddress<IndexRecord> indexAddress;
        private readonly unsafe IndexRecord* indexRecord;
        private RecordAddress<IndexEntryRecord> currentEntryAddress;
        private unsafe IndexEntryRecord* currentEntryRecord;

        public override unsafe int RootsCount => this.indexRecord->EntryCount;

        public unsafe IndexedActivityVirtualEnumerator( IActivityVirtualExpandState expandState, RecordAddress<IndexRecord> indexAddress ) : base( expandState )
        {
            this.indexAddress = indexAddress;
            this.indexRecord = (IndexRecord*)indexAddress.Record;
        }

        protected override unsafe bool MoveToFirst()
        {
            return SetCurrentIndexEntry( this.indexAddress.Page.GetRecordAddress<IndexEntryRecord>( this.indexRecord->FirstEntry ) );
        }

        unsafe bool SetCurrentIndexEntry( RecordAddress<IndexEntryRecord> indexEntry )
        {
            // The address and pointer are stored before the null check, so a failed move leaves
            // the null entry as the current one.
            this.currentEntryAddress = indexEntry;
            this.currentEntryRecord = (IndexEntryRecord*) this.currentEntryAddress.Record;

            if (this.currentEntryAddress.IsNull)
            {
                return false;
            }

            // The entry's activity reference, resolved on the entry's page, becomes the current
            // root and the starting physical node.
            this.CurrentRootLogicalActivity = (ActivityAddress)this.currentEntryAddress.Page.GetRecordAddress<ActivityRecord>( this.currentEntryRecord->Activity );
            SetCurrentPhysicalNode( this.CurrentRootLogicalActivity );

            return true;
        }

        protected override unsafe bool MoveNextCore()
        {
            if (base.MoveNextCore())
            {
                return true;
            }

            return SetCurrentIndexEntry( this.currentEntryAddress.Page.GetRecordAddress<IndexEntryRecord>( this.currentEntryRecord->NextEntry ) );
        }

        protected override unsafe bool MovePreviousCore()
        {
            if (base.MovePreviousCore())
            {
                return true;
            }

            // A false result here means the current root was the first entry in the chain.
            if (!SetCurrentIndexEntry( this.currentEntryAddress.Page.GetRecordAddress<IndexEntryRecord>( this.currentEntryRecord->PreviousEntry ) ))
            {
                return false;
            }

            // The row above a root is the last visible descendant of the previous root.
            this.MoveToPreviousDescendantCore( this.Current );
            return true;
        }
    }
}
