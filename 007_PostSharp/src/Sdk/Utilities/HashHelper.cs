/*
 * Builds hex digests of UTF-8 text with MD5Managed, and builds unambiguous identifier strings from
 * lists of parts.
 */
using System.Text;
namespace PostSharp.Sdk.Utilities
{
    static class HashHelper
    {
        public static byte[] GetHash( string str )
        {
            using (MD5Managed md5 = new MD5Managed())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            }
        }

        public static string GetStringHash(string str)
        {
            return FormatHex(GetHash(str));
        }

        public static string FormatHex( byte[] hash )
        {
            var sb = new StringBuilder( hash.Length * 2 );

            for ( int i = 0; i < hash.Length; i++ )
            {
                var b = hash[i];
                // Two lowercase hex digits per byte, so the text is twice as long as the byte
                // count.
                sb.AppendFormat( "{0:x2}", (int) b );
            }

            return sb.ToString();
        }


        public static string GetIdentifierString( params object[] identifierParts )
        {
            var sb = new StringBuilder();

            foreach ( var part in identifierParts )
            {
                var s = part.ToString();

                // Backslash is escaped first so the later escapes are not doubled. Example: parts
                // "a/b" and 5 give "/{a\/b}/{5}"; a null part throws.
                var escaped = s.Replace( "\\", "\\\\" ).Replace( "/", "\\/" ).Replace( "{", "\\{" ).Replace( "}", "\\}" );

                sb.Append( "/{" );
                sb.Append( escaped );
                sb.Append( "}" );
            }

            return sb.ToString();
        }
    }
}
