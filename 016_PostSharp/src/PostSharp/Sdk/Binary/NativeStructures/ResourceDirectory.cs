/*
 * A 16-byte resource directory header. The two counts give how many named entries and how many ID
 * entries follow it.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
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
