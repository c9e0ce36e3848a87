namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Reads the compressed integers of metadata signatures and blobs (ECMA-335 II.23.2).
    /// </summary>
    internal static class BufferReaderCompressedExtensions
    {
        /// <summary>
        /// Reads a Guid (16 bytes, the layout of <see cref="System.Guid.ToByteArray"/>).
        /// </summary>
        public static void ReadGuid( this ref BufferReader reader, out System.Guid guid )
        {
            byte[] bytes = new byte[16];
            for ( int i = 0; i < bytes.Length; i++ )
                bytes[i] = reader.ReadByte();

            guid = new System.Guid( bytes );
        }

        public static uint ReadCompressedUInt32( this ref BufferReader reader )
        {
            byte first = reader.ReadByte();

            if ( ( first & 0x80 ) == 0 )
            {
                return first;
            }

            if ( ( first & 0xC0 ) == 0x80 )
            {
                return (uint) ( ( first & 0x3F ) << 8 ) | reader.ReadByte();
            }

            uint value = (uint) ( first & 0x1F ) << 24;
            value |= (uint) reader.ReadByte() << 16;
            value |= (uint) reader.ReadByte() << 8;
            value |= reader.ReadByte();
            return value;
        }

        /// <summary>
        /// A signed compressed integer: the unsigned encoding of the value rotated left by one bit within its width
        /// (7, 14 or 29 bits), the sign in the lowest bit.
        /// </summary>
        public static int ReadCompressedInt32( this ref BufferReader reader )
        {
            long start = reader.Offset;
            uint raw = reader.ReadCompressedUInt32();
            int bits = ( reader.Offset - start ) switch
            {
                1 => 7,
                2 => 14,
                _ => 29
            };

            int value = (int) ( raw >> 1 );
            if ( ( raw & 1 ) != 0 )
            {
                value -= 1 << ( bits - 1 );
            }

            return value;
        }
    }
}
