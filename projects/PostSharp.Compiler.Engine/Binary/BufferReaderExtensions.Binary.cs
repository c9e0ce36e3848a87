namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// The counterpart of <see cref="BufferWriter.WritePrefixedString"/> that 100's blob readers call (marshalling
    /// descriptors, the target-framework attribute).
    /// </summary>
    internal static class BufferReaderPrefixedStringExtensions
    {
        /// <summary>
        /// Reads a string of a blob (ECMA-335 II.23.3 SerString): a compressed byte count and UTF-8 bytes, or the byte
        /// <c>0xFF</c> for <c>null</c>.
        /// </summary>
        public static unsafe string ReadPrefixedString( this ref BufferReader reader )
        {
            if ( *(byte*) reader.CurrentPosition == 0xFF )
            {
                reader.ReadByte();
                return null;
            }

            int length = (int) reader.ReadCompressedUInt32();
            return length == 0 ? string.Empty : reader.ReadStringUtf8( length );
        }
    }
}
