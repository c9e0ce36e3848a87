/*
 * Fixed four bytes of the metadata root that follow its variable-length version string: flags,
 * then stream count.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMetadataRoot2
    {
        public ushort Flags;
        public ushort StreamNumber;
    }
}
