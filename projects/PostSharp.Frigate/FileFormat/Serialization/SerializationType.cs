namespace PostSharp.Frigate.FileFormat.Serialization
{
    /// <summary>
    /// Type of a serialized value, written as one byte before the value by <see cref="SerializationWriter"/>.
    /// </summary>
    internal enum SerializationType : byte
    {
        Null = 0,

        /// <summary>
        /// A value of another type, formatted to a string by the writer.
        /// </summary>
        Default,
        Byte,
        Boolean,
        SByte,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Single,
        Double,
        Decimal,
        Guid,
        DateTime,
        DateTimeOffset,
        TimeSpan,
        String
    }
}
