/*
 * Computes MD5 digests of UTF-8 strings or raw bytes, merges digests by XOR, renders them as
 * lowercase hex, and builds escaped path-like identifiers. GetStringHash chains GetHash and
 * FormatHex; in CombineHashes a null input returns the other argument.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PostSharp.Compiler.Client
{
    internal static class HashHelper
    {
        public static byte[] GetHash( string str )
        {
            using ( MD5Managed md5 = new MD5Managed() )
            {
                return md5.ComputeHash( Encoding.UTF8.GetBytes( str ) );
            }
        }

        public static byte[] GetHash( byte[] bytes )
        {
            using ( MD5Managed md5 = new MD5Managed() )
            {
                return md5.ComputeHash( bytes );
            }
        }

        public static byte[] CombineHashes( byte[] a, byte[] b )
        {
            if ( a == null )
                return b;

            if ( b == null )
                return a;

            // The result has the longer input's length, and bytes past the shorter array are kept
            // unchanged, e.g. {1,2,3} and {1} give {0,2,3}.
            byte[] array = new byte[ Math.Max( a.Length, b.Length ) ];

            for ( int i = 0 ; i < array.Length ; i++ )
            {
                if ( i < a.Length )
                    array[ i ] = a[ i ];
                if ( i < b.Length )
                    array[ i ] ^= b[ i ];
            }

            return array;
        }

        public static string GetStringHash( string str )
        {
            return FormatHex( GetHash( str ) );
        }

        public static string FormatHex( byte[] hash )
        {
            StringBuilder hexBuilder = new StringBuilder( hash.Length * 2 );
            for ( int i = 0 ; i < hash.Length ; i++ )
            {
                byte b = hash[ i ];
                // Each byte becomes two lowercase digits, so a 16-byte MD5 gives 32 characters.
                hexBuilder.AppendFormat( "{0:x2}", b );
            }
            return hexBuilder.ToString();
        }

        public static string GetIdentifierString( params object[] identifierParts )
        {
            StringBuilder builder = new StringBuilder();
            foreach ( object obj in identifierParts )
            {
                // Backslashes are escaped first so the ones added before '/', '{' and '}' are not
                // doubled; "a/b" becomes "/{a\/b}".
                string s = obj.ToString().Replace( "\\", "\\\\" ).Replace( "/", @"\/" ).Replace( "{", @"\{" ).Replace( "}", @"\}" );
                builder.Append( "/{" );
                builder.Append( s );
                builder.Append( "}" );
            }

            return builder.ToString();
        }
    }
}
