namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Implemented by every structure that is stored in a log file as the payload of a record, i.e. after
    /// a <see cref="RecordHeader"/>. The members are read on a <c>default</c> instance of the structure.
    /// </summary>
    internal interface ILogFileRecord
    {
        /// <summary>
        /// Gets the kind written to the <see cref="RecordHeader"/> of records of this structure.
        /// </summary>
        RecordKind RecordKind { get; }

        /// <summary>
        /// Gets the payload size of records of this structure, or <c>null</c> if the size varies and must be given
        /// when the record is reserved.
        /// </summary>
        int? FixedRecordSize { get; }

        /// <summary>
        /// Gets a value indicating whether records of this structure end with a reference to an extension record.
        /// </summary>
        bool IsExtensible { get; }
    }
}
