// Stands in for the FNV part of the hash-function library (package System.Data.HashFunction.FNV, not served here; its
// Core and Interfaces packages are, and this file builds on them): the 32- and 64-bit FNV-1a hash with the factory and
// configuration members that the per-usage licence data's type hasher calls.
using System.Collections.Generic;
using System.Data.HashFunction.Core.Utilities;
using System.IO;
using System.Numerics;
using System.Threading;

namespace System.Data.HashFunction.FNV
{
    /// <summary>The FNV parameters of a hash size: prime and offset basis.</summary>
    public sealed class FNVConfig
    {
        public int HashSizeInBits { get; private set; }

        public BigInteger Prime { get; private set; }

        public BigInteger Offset { get; private set; }

        /// <summary>The standard parameters of a 32- or 64-bit FNV hash.</summary>
        public static FNVConfig GetPredefinedConfig( int bits )
        {
            switch ( bits )
            {
                case 32:
                    return new FNVConfig { HashSizeInBits = 32, Prime = 16777619, Offset = 2166136261 };
                case 64:
                    return new FNVConfig { HashSizeInBits = 64, Prime = 1099511628211, Offset = 14695981039346656037 };
                default:
                    throw new ArgumentOutOfRangeException( nameof(bits), "Only 32- and 64-bit FNV parameters are predefined here." );
            }
        }
    }

    public interface IFNV1a : IHashFunction
    {
        FNVConfig Config { get; }
    }

    public interface IFNV1aFactory
    {
        IFNV1a Create( FNVConfig config );
    }

    public sealed class FNV1aFactory : IFNV1aFactory
    {
        public static IFNV1aFactory Instance { get; } = new FNV1aFactory();

        public IFNV1a Create( FNVConfig config ) => new FNV1a( config );

        /// <summary>FNV-1a: for each byte, xor it into the hash, then multiply by the prime (modulo 2^bits).</summary>
        private sealed class FNV1a : IFNV1a
        {
            public FNV1a( FNVConfig config )
            {
                this.Config = config;
            }

            public FNVConfig Config { get; }

            public int HashSizeInBits => this.Config.HashSizeInBits;

            public IHashValue ComputeHash( byte[] data ) => this.ComputeHash( data, CancellationToken.None );

            public IHashValue ComputeHash( byte[] data, CancellationToken cancellationToken )
            {
                BigInteger modulo = BigInteger.One << this.HashSizeInBits;
                BigInteger hash = this.Config.Offset;

                foreach ( byte b in data )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    hash = ( ( hash ^ b ) * this.Config.Prime ) % modulo;
                }

                var bytes = new List<byte>( hash.ToByteArray() );
                bytes.AddRange( new byte[this.HashSizeInBits / 8] );
                return new HashValue( bytes.GetRange( 0, this.HashSizeInBits / 8 ), this.HashSizeInBits );
            }

            public IHashValue ComputeHash( Stream data ) => this.ComputeHash( data, CancellationToken.None );

            public IHashValue ComputeHash( Stream data, CancellationToken cancellationToken )
            {
                using ( var memory = new MemoryStream() )
                {
                    data.CopyTo( memory );
                    return this.ComputeHash( memory.ToArray(), cancellationToken );
                }
            }
        }
    }
}
