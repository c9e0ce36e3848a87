/*
 * A packed 28-byte PE debug directory entry (4+4+2+2+4+4+4+4) that describes one debug data blob
 * by its type, size, virtual address and file pointer.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct DebugDirectory
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public DebugDirectoryType Type;
        public uint SizeOfData;
        public uint AddressOfRawData;
        public uint PointerToRawData;
    }

    /// <summary>
    /// Lists the debug data kinds as uint values. Deterministic, EmbeddedPortablePdb and
    /// PdbChecksum jump to the hex codes 0x10, 0x11 and 0x13.
    /// </summary>
    internal enum DebugDirectoryType : uint
    {
        Unknown = 0,
        Coff = 1,
        CodeView = 2,
        Fpo = 3,
        Misc = 4,
        Exception = 5,
        Fixup = 6,
        OMapToSrc = 7,
        OMapFromSrc = 8,
        Borland = 9,
        Reserved = 10,
        Clsid = 11,

        Deterministic = 0x10,
        EmbeddedPortablePdb = 0x11,
        PdbChecksum = 0x13,
    }
}
