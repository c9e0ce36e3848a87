/*
 * One 28-byte PE debug directory entry, unpadded. AddressOfRawData is the data's RVA, and
 * PointerToRawData is its file offset.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct DebugDirectory
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        /// <summary>
        /// DebugDirectoryType has a uint underlying type, so this field keeps its 4-byte width and
        /// the layout stays intact.
        /// </summary>
        public DebugDirectoryType Type;
        public uint SizeOfData;
        public uint AddressOfRawData;
        public uint PointerToRawData;
    }
}
