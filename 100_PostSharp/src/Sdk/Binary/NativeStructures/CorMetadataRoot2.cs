/*
 * A packed pair of 16-bit values from the metadata root: the flags, then the number of streams.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CorMetadataRoot2
    {
        public ushort Flags;
        public ushort StreamNumber;
    }
}
