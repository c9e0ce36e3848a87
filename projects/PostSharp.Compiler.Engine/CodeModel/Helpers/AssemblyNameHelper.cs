using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    /// <summary>
    /// Public keys, key tokens and assembly-qualified type names, as the binder and the binding configuration read them.
    /// </summary>
    public static class AssemblyNameHelper
    {
        /// <summary>
        /// Computes the token of a public key: the last 8 bytes of its SHA-1 hash, reversed. Gives <c>null</c> for an empty key.
        /// </summary>
        public static byte[] ComputeKeyToken( byte[] publicKey )
        {
            if ( publicKey == null || publicKey.Length == 0 )
                return null;

            byte[] hash;
            using ( SHA1 sha1 = SHA1.Create() )
            {
                hash = sha1.ComputeHash( publicKey );
            }

            byte[] token = new byte[8];
            for ( int i = 0; i < 8; i++ )
                token[i] = hash[hash.Length - 1 - i];

            return token;
        }

        /// <summary>
        /// Gets the version with its four components (an undefined build or revision is 0); <c>null</c> for <c>null</c>.
        /// </summary>
        public static Version GetFullySpecifiedVersion( this Version version )
            => version == null ? null : new Version( version.Major, version.Minor, Math.Max( version.Build, 0 ), Math.Max( version.Revision, 0 ) );

        /// <summary>
        /// Parses a string of hexadecimal digits (a public key token as written in a configuration file); gives <c>null</c>
        /// for an empty string or <c>null</c>.
        /// </summary>
        public static byte[] ParseBytes( string hex )
        {
            if ( string.IsNullOrEmpty( hex ) || string.Equals( hex, "null", StringComparison.OrdinalIgnoreCase ) )
                return null;

            if ( hex.Length % 2 != 0 )
                throw new FormatException( string.Format( CultureInfo.InvariantCulture, "'{0}' is not a sequence of hexadecimal bytes.", hex ) );

            byte[] bytes = new byte[hex.Length / 2];
            for ( int i = 0; i < bytes.Length; i++ )
                bytes[i] = byte.Parse( hex.Substring( 2 * i, 2 ), NumberStyles.HexNumber, CultureInfo.InvariantCulture );

            return bytes;
        }

        /// <summary>
        /// Splits an assembly-qualified type name (<c>Namespace.Type[[…]], Assembly, Version=…</c>) at the comma that ends the
        /// type name (commas inside generic arguments' brackets belong to the type name). The assembly name is <c>null</c>
        /// when the name is not qualified.
        /// </summary>
        public static void SplitAssemblyQualifiedTypeName( string assemblyQualifiedTypeName, out string assemblyName, out string typeName )
        {
            int depth = 0;
            for ( int i = 0; i < assemblyQualifiedTypeName.Length; i++ )
            {
                switch ( assemblyQualifiedTypeName[i] )
                {
                    case '[':
                        depth++;
                        break;

                    case ']':
                        depth--;
                        break;

                    case ',' when depth == 0:
                        typeName = assemblyQualifiedTypeName.Substring( 0, i ).Trim();
                        assemblyName = assemblyQualifiedTypeName.Substring( i + 1 ).Trim();
                        return;
                }
            }

            typeName = assemblyQualifiedTypeName.Trim();
            assemblyName = null;
        }
    }
}
