/*
 * Fixed-size, non-extensible record describing the traced process. It holds references to its
 * name, executable file name, command-line arguments and machine-name strings. It also holds first
 * and last references bounding two lists, thread list nodes and index records, with ThreadCount
 * and IndexCount stored alongside. A null reference has an RVA of zero, which is how an absent
 * string or an empty list reads.
 */
using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal unsafe struct ProcessRecord : ILogFileRecord
    {
        private RecordReference processName;

        private RecordReference processFileName;

        private RecordReference processCommandLineArguments;

        /// <summary>
        /// Exposed through the ProcessMachineName property.
        /// </summary>
        private RecordReference machineName;

        /// <summary>
        /// Head of a singly linked list of thread list nodes; each node points to a thread record
        /// and, through NextNode, to the following node.
        /// </summary>
        private RecordReference firstThread;

        private RecordReference lastThread;

        /// <summary>
        /// Head of the index list; each IndexRecord reaches its neighbors through NextIndex and
        /// PreviousIndex.
        /// </summary>
        private RecordReference firstIndex;

        private RecordReference lastIndex;

        /// <summary>
        /// Stored apart from the list links, so it is not derived by walking them.
        /// </summary>
        public int ThreadCount;

        public int IndexCount;

        public int MainThreadId;

        /// <summary>
        /// Gets the process name (without the path and the file name).
        /// </summary>
        public RecordReference<StringRecord> ProcessName
        {
            get => this.processName;
            set => this.processName = value;
        }

        /// <summary>
        /// Gets the file name of the process executable image.
        /// </summary>
        public RecordReference<StringRecord> ProcessFileName
        {
            get => this.processFileName;
            set => this.processFileName = value;
        }

        public RecordReference<StringRecord> ProcessCommandLineArguments
        {
            get => this.processCommandLineArguments;
            set => this.processCommandLineArguments = value;
        }

        /// <summary>
        /// Gets the machine on which the process is executed.
        /// </summary>
        public RecordReference<StringRecord> ProcessMachineName
        {
            get => this.machineName;
            set => this.machineName = value;
        }

        public RecordReference<ThreadListNodeRecord> FirstThread
        {
            get => this.firstThread;
            set => this.firstThread = value;
        }

        public RecordReference<ThreadListNodeRecord> LastThread
        {
            get => this.lastThread;
            set => this.lastThread = value;
        }

        public RecordReference<IndexRecord> FirstIndex
        {
            get => this.firstIndex;
            set => this.firstIndex = value;
        }

        public RecordReference<IndexRecord> LastIndex
        {
            get => this.lastIndex;
            set => this.lastIndex = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.Process;

        int? ILogFileRecord.FixedRecordSize => sizeof(ProcessRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
