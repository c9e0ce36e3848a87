/*
 * The packed header that precedes an embedded portable PDB: a signature and the size of the PDB
 * before compression.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct EmbeddedPortablePdbDebugDirectoryEntry
    {
        public const uint SignatureValue = 0x4244504D; // "MPDB"

        public uint Signature;
        public uint UncompressedSize;
    }
}
