/*
 * Unpadded 24-byte CodeView record: a signature to compare with SignatureValue, a 16-byte fixed
 * buffer, and Age. The struct is marked unsafe because the fixed buffer requires it.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal unsafe struct CodeViewInfoPdb70
    {
        public const uint SignatureValue = (uint) 'S' << 24 | (uint) 'D' << 16 | (uint) 'S' << 8 | (uint) 'R';

        public uint CodeViewSignature;

        public fixed byte Signature[16];

        public uint Age;
    }
}
