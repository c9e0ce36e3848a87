/*
 * Wraps the MD5 object returned by MD5.Create behind a class that code can construct directly. The
 * data blocks the base class hands to HashCore are passed through to the inner hash. HashFinal
 * closes the inner hash and returns its result.
 */
using System;
using System.Security.Cryptography;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// MD5 hash algorithm, created with <c>new</c> and computed by the platform's MD5 implementation.
    /// </summary>
    public sealed class MD5Managed : MD5
    {
        private readonly MD5 implementation = MD5.Create();

        public override void Initialize()
        {
            this.implementation.Initialize();
        }

        protected override void HashCore( byte[] array, int ibStart, int cbSize )
        {
            this.implementation.TransformBlock( array, ibStart, cbSize, null, 0 );
        }

        protected override byte[] HashFinal()
        {
            this.implementation.TransformFinalBlock( new byte[0], 0, 0 );
            byte[] hash = this.implementation.Hash;
            // Resetting the inner hash after its result is read lets the same object compute
            // another hash.
            this.implementation.Initialize();
            return hash;
        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                this.implementation.Dispose();
            }

            base.Dispose( disposing );
        }
    }
}
