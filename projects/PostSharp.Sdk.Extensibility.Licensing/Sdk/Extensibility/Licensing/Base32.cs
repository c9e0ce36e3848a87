/*
 * Converts bytes to and from Base32 text, five bits per character, most significant bit first.
 * Both directions keep bits in an int buffer that shifts left as input arrives. Its high bits
 * overflow away, but only the low bits are read, through the mask or the byte cast.
 */
using System;
using System.Text;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Base32 text form of licence keys (RFC 4648 alphabet, no padding, so that a cleaned key keeps every character).
    /// </summary>
    internal static class Base32
    {
        private const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ToBase32String( byte[] data, int offset )
        {
            // Bytes before offset are not encoded.
            StringBuilder builder = new StringBuilder( ( data.Length - offset ) * 8 / 5 + 1 );
            int buffer = 0, bits = 0;

            for ( int i = offset; i < data.Length; i++ )
            {
                buffer = ( buffer << 8 ) | data[i];
                bits += 8;

                while ( bits >= 5 )
                {
                    bits -= 5;
                    builder.Append( alphabet[( buffer >> bits ) & 31] );
                }
            }

            // Leftover bits are padded with zeros on the right to make a last character. For
            // example, one byte 0xFF gives 31 ('7') with 3 bits left, then (0xFF << 2) & 31 = 28
            // ('4'), so the result is "74".
            if ( bits > 0 )
                builder.Append( alphabet[( buffer << ( 5 - bits ) ) & 31] );

            return builder.ToString();
        }

        public static byte[] FromBase32String( string s )
        {
            byte[] result = new byte[s.Length * 5 / 8];
            int buffer = 0, bits = 0, count = 0;

            foreach ( char c in s )
            {
                // Lower-case letters are accepted.
                int value = alphabet.IndexOf( char.ToUpperInvariant( c ) );
                if ( value < 0 )
                    throw new FormatException( string.Format( "Invalid Base32 character: '{0}'.", c ) );

                buffer = ( buffer << 5 ) | value;
                bits += 5;

                // Bits still left at the end (the encoder's zero padding) are dropped. For
                // example, "74" gives 31, then 31 << 5 | 28 = 1020 with 10 bits, and 1020 >> 2 =
                // 255; the two spare bits are ignored.
                if ( bits >= 8 )
                {
                    bits -= 8;
                    result[count++] = (byte) ( buffer >> bits );
                }
            }

            return result;
        }
    }
}
