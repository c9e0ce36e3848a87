namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Subkind of a <see cref="StringRecord"/>, stored in <see cref="RecordHeader.RecordSubkind"/>.
    /// </summary>
    internal enum StringRecordSubkind : byte
    {
        /// <summary>
        /// UTF-16 characters followed by a null character.
        /// </summary>
        UtfChars = 0,

        /// <summary>
        /// A reference to a <see cref="FormattingStringRecord"/> followed by the serialized arguments.
        /// </summary>
        FormattedFragment = 1
    }
}
