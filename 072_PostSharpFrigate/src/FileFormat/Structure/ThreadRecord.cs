using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Record describing a thread that executes some activities.
    /// </summary>
    /// <remarks>
    /// <para>Threads are flat in every process (no nesting is supported). They are registered
    /// in the <see cref="ProcessRecord"/> record.</para>
    /// </remarks>
    [CLSCompliant(false)]
    internal unsafe struct ThreadRecord : ILogFileRecord
    {
        private RecordReference rootActivity;

        private RecordReference threadName;

        public ThreadAttributes ThreadAttributes;

        private readonly short reserved1;

        /// <summary>
        /// Gets the managed ID of the thread that has been retrieved using <see cref="Environment.CurrentManagedThreadId"/>.
        /// </summary>
        public int ManagedThreadId;

        /// <summary>
        /// Gets the thread name as specified in optional instrumentation.
        /// </summary>
        public RecordReference<StringRecord> ThreadName
        {
            get => this.threadName;
            set => this.threadName = value;
        }

        /// <summary>
        /// Gets the root activity of an executing thread.
        /// </summary>
        public RecordReference<ActivityRecord> RootActivity
        {
            get => this.rootActivity;
            set => this.rootActivity = value;
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.Thread;

        int? ILogFileRecord.FixedRecordSize => sizeof(ThreadRecord);

        bool ILogFileRecord.IsExtensible => false;
    }
}
