using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetFramework
{
    /// <summary>
    /// Start of a strong-name public key blob (<c>PublicKeyBlob</c>, then the <c>PUBLICKEYSTRUC</c> and <c>RSAPUBKEY</c>
    /// headers of the key). <see cref="Magic"/> is <c>RSA1</c> (0x31415352) when the bytes are a public key.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct PublicKeyHeader
    {
        public uint SigAlgId;
        public uint HashAlgId;
        public uint PublicKeyLength;
        public byte BlobType;
        public byte Version;
        public ushort Reserved;
        public uint KeyAlgId;
        public uint Magic;
        public uint BitLength;
        public uint PublicExponent;
    }
}
