/*
 * Fixed-size, non-extensible node of a doubly linked list of index entries. Each entry points to
 * one activity, to its previous and next entries, and to the index record that owns it.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal unsafe struct IndexEntryRecord : ILogFileRecord
    {
        /// <summary>
        /// Fields are read through pointers, so their declaration order defines the stored layout,
        /// and the property order below does not.
        /// </summary>
        private RecordReference activity;

        private RecordReference previousEntry;

        private RecordReference nextEntry;

        private RecordReference index;

        public RecordReference<ActivityRecord> Activity
        {
            get => this.activity;
            set => this.activity = value;
        }

        public RecordReference<IndexEntryRecord> NextEntry
        {
            get => this.nextEntry;
            set => this.nextEntry = value;
        }

        public RecordReference<IndexEntryRecord> PreviousEntry
        {
            get => this.previousEntry;
            set => this.previousEntry = value;
        }

        public RecordReference<IndexRecord> Index
        {
            get => this.index;
            set => this.index = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.IndexEntry;

        int? ILogFileRecord.FixedRecordSize => sizeof(IndexEntryRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
