using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// An index is a dictionary in which each key is an activity start-end time range.
    /// </summary>
    /// <remarks>
    /// Thanks to index, it is possible to select the list of activities that best approximate a specific range.
    /// </remarks>
    [CLSCompliant(false)]
    internal unsafe struct IndexRecord : ILogFileRecord
    {
        private RecordReference firstEntry;

        private RecordReference lastEntry;

        private RecordReference nextIndex;

        private RecordReference previousIndex;

        private RecordReference indexName;

        public int EntryCount;

        public RecordReference<IndexRecord> NextIndex
        {
            get => this.nextIndex;
            set => this.nextIndex = value;
        }

        public RecordReference<IndexRecord> PreviousIndex
        {
            get => this.previousIndex;
            set => this.previousIndex = value;
        }

        public RecordReference<IndexEntryRecord> FirstEntry
        {
            get => this.firstEntry;
            set => this.firstEntry = value;
        }

        public RecordReference<IndexEntryRecord> LastEntry
        {
            get => this.lastEntry;
            set => this.lastEntry = value;
        }

        public RecordReference<StringRecord> IndexName
        {
            get => this.indexName;
            set => this.indexName = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.Index;

        int? ILogFileRecord.FixedRecordSize => sizeof(IndexRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
