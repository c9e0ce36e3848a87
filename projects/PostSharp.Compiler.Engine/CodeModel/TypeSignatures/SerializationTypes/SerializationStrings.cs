/*
 * Reads and writes the SerString form used in custom attribute blobs, and quotes strings for IL
 * text. ReadSerString checks for the 0xFF null marker before it reads the length, so null, empty
 * and non-empty strings come back distinct. QuoteIL is used only for IL output and does not touch
 * the binary format.
 */
using System.Text;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.SerializationTypes
{
    /// <summary>
    /// Strings of custom attribute blobs (SerString): a compressed byte count and UTF-8 bytes, or the byte <c>0xFF</c>
    /// for <c>null</c>.
    /// </summary>
    internal static class SerializationStrings
    {
        public static unsafe string ReadSerString( ref BufferReader buffer )
        {
            // Looks at the first byte without consuming it, because a non-null string needs that
            // byte as the start of its compressed length.
            byte first = *(byte*) buffer.CurrentPosition;
            if ( first == 0xFF )
            {
                buffer.ReadByte();
                return null;
            }

            int length = (int) buffer.ReadCompressedUInt32();
            // A length of 0 gives an empty string, which stays distinct from the null marker.
            return length == 0 ? string.Empty : buffer.ReadStringUtf8( length );
        }

        public static void WriteSerString( BufferWriter writer, string value ) => writer.WritePrefixedString( value, Encoding.UTF8 );

        /// <summary>
        /// Writes a string in IL assembler notation (single-quoted, with escapes).
        /// </summary>
        public static string QuoteIL( string value )
        {
            // Capacity is the input length plus the two quotes; escapes can make the result
            // longer.
            StringBuilder builder = new StringBuilder( value.Length + 2 );
            builder.Append( '\'' );
            foreach ( char c in value )
            {
                switch ( c )
                {
                    // Only quote, backslash, newline, carriage return and tab are escaped; "it's"
                    // becomes 'it\'s'. Other characters are copied unchanged.
                    case '\'':
                        builder.Append( "\\'" );
                        break;
                    case '\\':
                        builder.Append( "\\\\" );
                        break;
                    case '\n':
                        builder.Append( "\\n" );
                        break;
                    case '\r':
                        builder.Append( "\\r" );
                        break;
                    case '\t':
                        builder.Append( "\\t" );
                        break;
                    default:
                        builder.Append( c );
                        break;
                }
            }

            return builder.Append( '\'' ).ToString();
        }
    }
}
