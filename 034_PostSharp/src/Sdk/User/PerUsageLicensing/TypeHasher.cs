using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// This class wraps 32-bit FNV-1a hashing logic for hashing a type name.
    /// </summary>
    internal sealed class TypeHasher
    {
        private const int hashSizeInBits = 32;
        private readonly System.Data.HashFunction.FNV.IFNV1a hasher;
        private readonly UnicodeEncoding encoding;

        public TypeHasher()
        {
            this.hasher = System.Data.HashFunction.FNV.FNV1aFactory.Instance.Create(
                System.Data.HashFunction.FNV.FNVConfig.GetPredefinedConfig( hashSizeInBits ) );
            this.encoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Gets the hash value of a full type name.
        /// </summary>
        public TypeHash GetHash( string typeName )
        {
            var hashResult = hasher.ComputeHash( encoding.GetBytes( typeName ) );
            return TypeHash.FromBytes( hashResult.Hash );
        }

        public IEnumerable<TypeHash> GetHashes( IEnumerable<string> typeNames )
        {
            return typeNames.Select( this.GetHash );
        }
    }
}
