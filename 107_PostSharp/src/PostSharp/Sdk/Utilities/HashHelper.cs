using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PostSharp.Sdk.Utilities
{
    internal static class HashHelper
    {
        /// <summary>
        /// Gets the hash for a string.
        /// </summary>
        /// <param name="str">The string for which to compute the hash.</param>
        /// <returns>The hash for <paramref name="str"/>.</returns>
        public static string GetStringHash(string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The input is hashed as UTF-8. The result is 32 lowercase hex characters.
                return FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
            }
        }

        public static string FormatHex(byte[] hash)
        {
            // Convert to hexadecimal.
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                byte b = hash[i];
                // "x2" pads each byte to two digits, for example 10 gives "0a", so every byte
                // takes a fixed width.
                builder.AppendFormat("{0:x2}", (int)b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets the canonical form of a conceptual identifier.
        /// </summary>
        /// <param name="identifierParts">
        /// Array of items that make up the conceptual identifier.
        /// </param>
        /// <returns>
        /// Canonical representation of the conceptual identifier.
        /// </returns>
        public static string GetIdentifierString(params object[] identifierParts)
        {
            StringBuilder builder = new StringBuilder();

            foreach (object o in identifierParts)
            {
                // Every part must be non-null, or ToString throws NullReferenceException.
                string str = o.ToString();
                // Backslash is escaped first so later escapes are not doubled. Escaping keeps {
                // "a}/{b" } distinct from { "a", "b" }: "/{a\}\/\{b}" versus "/{a}/{b}".
                string escapedStr = str.Replace(@"\", @"\\").Replace("/", @"\/").Replace("{", @"\{").Replace("}", @"\}");

                // Example: parts "x", 3 give "/{x}/{3}".
                builder.Append("/{");
                builder.Append(escapedStr);
                builder.Append("}");
            }

            return builder.ToString();
        }
    }
}
