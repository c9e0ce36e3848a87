/*
 * Mirrors a PE resource data entry: Pack = 1 lays the four uint fields back to back, 16 bytes in
 * all.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ResourceData
    {
        public uint OffsetToData;
        public uint Size;
        public uint CodePage;
        public uint Reserved;
    }
}
