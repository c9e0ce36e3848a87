/*
 * Mirrors the 16-byte header of a PE resource directory table, packed with no padding; the named
 * and ID entry counts say how many entries follow it.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ResourceDirectory
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public short MajorVersion;
        public short MinorVersion;
        public short NumberOfNamedEntries;
        public short NumberOfIdEntries;
    }
}
