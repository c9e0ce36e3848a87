using Error = PostSharp.Sdk.Diagnostics.Error;
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Aggregate information about a strong name key.
    /// </summary>
    internal struct StrongNameKeyInfo
    {
        private readonly int signatureSize;
        private readonly bool hasPrivateKey;

        /// <summary>
        /// Initializes a new <see cref="StrongNameKeyInfo"/>.
        /// </summary>
        /// <param name="signatureSize">Strong name signature size.</param>
        /// <param name="hasPrivateKey">Value indicating if the strong name key has a private key.</param>
        public StrongNameKeyInfo(int signatureSize, bool hasPrivateKey)
        {
            this.signatureSize = signatureSize;
            this.hasPrivateKey = hasPrivateKey;
        }

        /// <summary>
        /// Gets the size of signature computed with this key, in bytes.
        /// </summary>
        public int SignatureSize { get { return this.signatureSize; } }

        /// <summary>
        /// Gets a value indicating if the key has a private key.
        /// </summary>
        public bool HasPrivateKey { get { return this.hasPrivateKey; } }
    }
}
