/*
 * Hashes strings and bytes with MD5Managed, XOR-combines hashes, formats bytes as lowercase hex,
 * and builds escaped identifier strings that the lock helpers hash into mutex names.
 */
using System;
using System.CodeDom.Compiler;
using System.Text;

namespace PostSharp.Sdk.Utilities
{
    internal static class HashHelper
    {
        public static byte[] GetHash( string str )
        {
            using( var md5 = new MD5Managed() )
            {
                return md5.ComputeHash( Encoding.UTF8.GetBytes( str ) );
            }
        }

        public static byte[] GetHash( byte[] bytes )
        {
            using( var md5 = new MD5Managed() )
            {
                return md5.ComputeHash( bytes );
            }
        }

        /// <summary>
        /// A null argument returns the other array unchanged; otherwise bytes are XORed, with the
        /// shorter array treated as zero-padded, so {0x0F,0xF0} and {0xFF} give {0xF0,0xF0}.
        /// </summary>
        public static byte[] CombineHashes( byte[] a, byte[] b )
        {
            if( a is null )
            {
                return b;
            }
            else if( b is null )
            {
                return a;
            }
            else
            {
                var result = new byte[ Math.Max( a.Length, b.Length ) ];

                for( var i = 0; i < result.Length; i++ )
                {
                    if( i < a.Length )
                    {
                        result[i] = a[i];
                    }

                    if( i < b.Length )
                    {
                        result[i] ^= b[i];
                    }
                }
                return result;
            }
        }

        public static string GetStringHash( string str )
        {
            return HashHelper.FormatHex( HashHelper.GetHash( str ) );
        }

        /// <summary>
        /// Formats every byte as two lowercase digits, so {0x0A,0xFF} gives "0aff".
        /// </summary>
        public static string FormatHex( byte[] hash )
        {
            var builder = new StringBuilder( hash.Length * 2 );

            foreach (var b in hash)
            {
                builder.AppendFormat( "{0:x2}", b );
            }
            return builder.ToString();
        }

        /// <summary>
        /// Wraps each part as "/{...}" and escapes backslash, slash and braces, backslash first so
        /// the added escapes are not doubled. ("C:\x", 3) gives "/{C:\\x}/{3}", and the escaping
        /// keeps the single part "a}/{b" from matching the parts "a" and "b". A null part throws.
        /// </summary>
        public static string GetIdentifierString( params object[] identifierParts )
        {
            var builder = new StringBuilder();
            foreach( var part in identifierParts )
            {
                var escapedPart = part.ToString().Replace( "\\", "\\\\" ).Replace( "/", "\\/" ).Replace( "{", "\\{" ).Replace( "}", "\\}" );

                builder.Append( "/{" );
                builder.Append( escapedPart );
                builder.Append( "}" );
            }

            return builder.ToString();
        }
    }
}
