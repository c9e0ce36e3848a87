using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PostSharp.Platform;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The strong-name service of the PE writer where the runtime's native strong-name interface is missing (Mono):
    /// reads key blobs (key pairs and public keys of the CryptoAPI format, as in <c>.snk</c> files) and signs the
    /// content of the image in memory (SHA-1 hash, RSA signature, stored little-endian); keys of a container come from
    /// the crypto service provider.
    /// </summary>
    internal sealed class ManagedStrongNameService : IStrongNameService
    {
        private const byte privateKeyBlob = 0x07;
        private const byte publicKeyBlob = 0x06;

        public bool SupportsSignFile => false;

        public bool SupportsSignContent => true;

        public StrongNameKeyInfo GetKeyInfo( StrongNameKey strongNameKey )
        {
            if ( strongNameKey == null )
                throw new ArgumentNullException( nameof(strongNameKey) );

            if ( strongNameKey.ContainerName != null )
            {
                using RSACryptoServiceProvider rsa = OpenContainer( strongNameKey.ContainerName );
                return new StrongNameKeyInfo( rsa.KeySize / 8, !rsa.PublicOnly );
            }

            byte[] bytes = strongNameKey.Bytes;

            // The ECMA standard public key (16 bytes) stands for a 1024-bit key.
            if ( bytes.Length == 16 )
                return new StrongNameKeyInfo( 128, false );

            // A key blob starts with its blob type; a public key as stored in metadata starts with a 12-byte header.
            int blob = bytes[0] == privateKeyBlob || bytes[0] == publicKeyBlob ? 0 : 12;
            if ( bytes.Length < blob + 16 )
                throw new CryptographicException( "The strong-name key is too short." );

            int bitLength = BitConverter.ToInt32( bytes, blob + 12 );
            return new StrongNameKeyInfo( bitLength / 8, bytes[blob] == privateKeyBlob );
        }

        public void SignFile( string file, long strongNameOffset, StrongNameKey strongNameKey )
        {
            throw new InvalidOperationException( "This strong-name service signs the image content, not files." );
        }

        public unsafe void SignContent( IEnumerable<ManagedBufferSegment> content, ManagedBufferSegment strongNameSegment, StrongNameKey strongNameKey )
        {
            byte[] hash;
            using ( SHA1 sha1 = SHA1.Create() )
            {
                foreach ( ManagedBufferSegment segment in content )
                {
                    byte[] bytes = new byte[segment.Length];
                    Marshal.Copy( segment.Address, bytes, 0, bytes.Length );
                    sha1.TransformBlock( bytes, 0, bytes.Length, null, 0 );
                }

                sha1.TransformFinalBlock( Array.Empty<byte>(), 0, 0 );
                hash = sha1.Hash;
            }

            byte[] signature;
            using ( RSACryptoServiceProvider rsa = strongNameKey.ContainerName != null
                                                       ? OpenContainer( strongNameKey.ContainerName )
                                                       : new RSACryptoServiceProvider() )
            {
                if ( strongNameKey.ContainerName == null )
                    rsa.ImportCspBlob( strongNameKey.Bytes );

                signature = rsa.SignHash( hash, CryptoConfig.MapNameToOID( "SHA1" ) );
            }

            if ( signature.Length != strongNameSegment.Length )
                throw new CryptographicException( "The signature does not fit the space reserved for it." );

            // Strong-name signatures are stored in little-endian order.
            Array.Reverse( signature );
            Marshal.Copy( signature, 0, strongNameSegment.Address, signature.Length );
        }

        private static RSACryptoServiceProvider OpenContainer( string containerName )
            => new RSACryptoServiceProvider( new CspParameters { KeyContainerName = containerName, Flags = CspProviderFlags.UseExistingKey } );
    }
}
