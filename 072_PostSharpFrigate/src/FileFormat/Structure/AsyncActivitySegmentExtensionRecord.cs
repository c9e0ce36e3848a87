namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A record that extends an <see cref="ActivityRecord"/> meaning that an activity is a segment of a logical
    /// activity. Segments are chained.
    /// </summary>
    internal unsafe struct AsyncActivitySegmentExtensionRecord : ILogFileRecord
    {
        private RecordReference previousSegment;

        private RecordReference nextSegment;

        private RecordReference logicalActivity;

        /// <summary>
        /// Gets or sets the previous segment of an activity.
        /// </summary>
        public RecordReference<ActivityRecord> PreviousSegment
        {
            get => this.previousSegment;
            set => this.previousSegment = value;
        }

        /// <summary>
        /// Gets or sets the next segment of an activity.
        /// </summary>
        /// <remarks>
        /// TPL sets this relationship at runtime. For TPL, this is information is not redundant and cannot be reconstructed
        /// reliably a posteriori because TPL can coalesce synchronous continuations.
        /// For async methods, the relationship with the combining activity can be reconstructed a posteriori to some
        /// extent, but we fail if there are several <c>await</c> statements in the same method.
        /// </remarks>
        public RecordReference<ActivityRecord> NextSegment
        {
            get => this.nextSegment;
            set => this.nextSegment = value;
        }

        /// <summary>
        /// Gets the first segment of a logical activity to which the current segment belongs.
        /// </summary>
        public RecordReference<ActivityRecord> LogicalActivity
        {
            get => this.logicalActivity;
            set => this.logicalActivity = value;
        }

        /// <summary>
        /// Gets the index of the current segment within the logical activity.
        /// </summary>
        public int Index;

        RecordKind ILogFileRecord.RecordKind => RecordKind.AsyncActivitySegmentExtension;

        int? ILogFileRecord.FixedRecordSize => sizeof(AsyncActivitySegmentExtensionRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
