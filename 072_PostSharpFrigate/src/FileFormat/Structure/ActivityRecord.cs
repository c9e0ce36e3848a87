using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    [CLSCompliant(false)]
    internal unsafe struct ActivityRecord : IExtensibleLogFileRecord
    {
        public ActivityKind ActivityKind;
        public ActivityStatus Status;
        public ActivityExecutionMode ExecutionMode;

        private readonly byte reserved0;

        private RecordReference description;

        private RecordReference outcome;

        private RecordReference parent;

        private RecordReference previousSibling;

        private RecordReference nextSibling;

        private RecordReference firstChild;

        private RecordReference lastChild;

        private RecordReference thread;

        public float ExecutionTime;
        public int ChildrenCount;
        public SourceInfo SourceInfo;

        /// <summary>
        /// Gets or sets a string representation of the activity,
        /// just after it has started.
        /// </summary>
        public RecordReference<StringRecord> Description
        {
            get => this.description;
            set => this.description = value;
        }

        public RecordReference<StringRecord> Outcome
        {
            get => this.outcome;
            set => this.outcome = value;
        }

        public RecordReference<ActivityRecord> Parent
        {
            get => this.parent;
            set => this.parent = value;
        }

        /// <summary>
        /// Gets or sets a reference to the previous sibling.
        /// </summary>
        public RecordReference<ActivityRecord> PreviousSibling
        {
            get => this.previousSibling;
            set => this.previousSibling = value;
        }

        /// <summary>
        /// Gets or sets a reference to the next sibling.
        /// </summary>
        public RecordReference<ActivityRecord> NextSibling
        {
            get => this.nextSibling;
            set => this.nextSibling = value;
        }

        /// <summary>
        /// Gets a reference to the first child.
        /// </summary>
        public RecordReference<ActivityRecord> FirstChild
        {
            get => this.firstChild;
            set => this.firstChild = value;
        }

        /// <summary>
        /// Gets or sets a reference to the last child.
        /// </summary>
        public RecordReference<ActivityRecord> LastChild
        {
            get => this.lastChild;
            set => this.lastChild = value;
        }

        public RecordReference<ThreadRecord> Thread
        {
            get => this.thread;
            set => this.thread = value;
        }

        private long time;
        
        public DateTime Time
        {
            get => DateTime.FromBinary(this.time);
            set => this.time = value.ToBinary();
        }

        RecordKind ILogFileRecord.RecordKind => RecordKind.Activity;

        int? ILogFileRecord.FixedRecordSize => sizeof(ActivityRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
