using System;
using System.Globalization;
using System.Text;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Platform.Utilities
{
    internal static class HashHelper
    {
        /// <summary>
        /// Computes the hash of a specified string.
        /// </summary>
        public static byte[] GetHash(string str)
        {
            // Compute the hash.
            using ( MD5Managed md5 = new MD5Managed() )
            {
                // A null string throws ArgumentNullException from GetBytes.
                return md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            }
        }

        /// <summary>
        /// Computes the hash of a specified byte array.
        /// </summary>
        public static byte[] GetHash(byte[] bytes)
        {
            // Compute the hash.
            using ( MD5Managed md5 = new MD5Managed() )
            {
                return md5.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// Combines two hashes.
        /// </summary>
        public static byte[] CombineHashes(byte[] a, byte[] b)
        {
            // When one side is null, the other array is returned as-is, not copied.
            if ( a == null )
            {
                return b;
            }
            else if ( b == null )
            {
                return a;
            }

            // XOR over the longer length, so the order of the arguments does not matter. For
            // example, [1,2] and [3] give [2,2]. Combining a hash with itself gives all zeros.
            byte[] result = new byte[Math.Max(a.Length, b.Length)];
            for ( int i = 0; i < result.Length; i++ )
            {
                if ( i < a.Length )
                {
                    result[i] = a[i];
                }

                if ( i < b.Length )
                {
                    result[i] ^= b[i];
                }
            }

            return result;
        }



        /// <summary>
        /// Returns the hashcode of a string, i.e. the hash in hexadecimal format.
        /// </summary>
        public static string GetStringHash(this string str)
        {
            return FormatHex(GetHash(str));
        }

        /// <summary>
        /// Formats a hash.
        /// </summary>
        public static string FormatHex(byte[] hash)
        {
            if ( hash == null )
            {
                return null;
            }

            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for ( int i = 0; i < hash.Length; i++ )
            {
                byte b = hash[i];
                // Two lower-case hex digits per byte, for example 0x0A becomes "0a".
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", (int) b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Given a list of hierarchical parts, returns the identifier of the
        /// semaphore that have to be used to lock this hierarchy.
        /// </summary>
        public static string GetIdentifierString(params object[] identifierParts)
        {
            // Each part becomes "/{part}". For example, ("a/b", 3) gives "/{a\/b}/{3}". An empty
            // array gives an empty string, and a null part throws NullReferenceException.
            var sb = new StringBuilder();
            foreach ( var part in identifierParts )
            {
                // Backslashes are escaped first so the backslashes added by the later replacements
                // are not doubled.
                var partString = part.ToString().Replace( "\\", "\\\\" ).Replace( "/", "\\/" ).Replace( "{", "\\{" ).Replace( "}", "\\}" );
                sb.Append("/{");
                sb.Append(partString);
                sb.Append("}");
            }

            return sb.ToString();
        }
    }
}
