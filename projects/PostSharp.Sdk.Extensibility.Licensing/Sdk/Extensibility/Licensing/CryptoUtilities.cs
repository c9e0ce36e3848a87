using System;
using System.Security.Cryptography;
using System.Text;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Hashes and DSA signatures of licences.
    /// </summary>
    internal static class CryptoUtilities
    {
        /// <summary>
        /// 64-bit hash of a string (the first eight bytes of the SHA-256 of its UTF-8 form).
        /// </summary>
        public static long ComputeStringHash64( string s )
        {
            using ( SHA256 sha256 = SHA256.Create() )
            {
                return BitConverter.ToInt64( sha256.ComputeHash( Encoding.UTF8.GetBytes( s ) ), 0 );
            }
        }

        /// <summary>
        /// Signs <paramref name="data"/> with a DSA private key given in its XML form.
        /// </summary>
        public static byte[] Sign( byte[] data, string privateKey )
        {
            using ( DSACryptoServiceProvider dsa = new DSACryptoServiceProvider() )
            {
                dsa.FromXmlString( privateKey );
                return dsa.SignData( data );
            }
        }

        public static bool VerifySignature( byte[] data, DSA publicKey, byte[] signature )
        {
            using ( SHA1 sha1 = SHA1.Create() )
            {
                return publicKey.VerifySignature( sha1.ComputeHash( data ), signature );
            }
        }

        /// <summary>
        /// Gets the vendor's public key of the given identifier. The vendor's keys are in no part of the source, so
        /// there is none to give: every licence that needs a signature fails its check.
        /// </summary>
        public static DSA GetPublicKey( byte keyId )
        {
            return null;
        }

        public static bool VerifyLicenseSignature( License license )
        {
            return license.VerifySignature();
        }
    }
}
