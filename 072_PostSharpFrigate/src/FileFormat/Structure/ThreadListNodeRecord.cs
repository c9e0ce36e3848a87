/*
 * Singly linked list node pairing a thread record reference with the next node. A NextNode whose
 * RVA is zero ends the list. The node has a fixed size and takes no extensions.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal unsafe struct ThreadListNodeRecord : ILogFileRecord
    {
        private RecordReference thread;

        private RecordReference nextNode;

        public RecordReference<ThreadRecord> Thread
        {
            get => thread;
            set => thread = value;
        }

        public RecordReference<ThreadListNodeRecord> NextNode
        {
            get => nextNode;
            set => nextNode = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.ThreadListNode;

        int? ILogFileRecord.FixedRecordSize => sizeof(ThreadListNodeRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
