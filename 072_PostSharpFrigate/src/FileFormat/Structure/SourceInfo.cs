namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Information about a source location, available in <see cref="StackFrameRecord"/>.
    /// </summary>
    internal unsafe struct SourceInfo
    {
        private RecordReference typeName;
        private RecordReference methodName;
        private RecordReference sourceUri;

        /// <summary>
        /// Gets the line number.
        /// </summary>
        /// <remarks>
        /// Always zero-based, even if the debugging symbols are native, in which a line number is one-based.
        /// </remarks>
        public short LineNumber;

        /// <summary>
        /// Gets the column number (a <see cref="short"/>).
        /// </summary>
        /// <remarks>
        /// Always zero-based, even if the debugging symbols are native, in which a line number is one-based.
        /// </remarks>
        public short ColumnNumber;

        public RecordReference<StringRecord> TypeName
        {
            get => this.typeName;
            set => this.typeName = value;
        }

        public RecordReference<StringRecord> MethodName
        {
            get => this.methodName;
            set => this.methodName = value;
        }

        public RecordReference<StringRecord> SourceUri
        {
            get => this.sourceUri;
            set => this.sourceUri = value;
        }
    }
}
