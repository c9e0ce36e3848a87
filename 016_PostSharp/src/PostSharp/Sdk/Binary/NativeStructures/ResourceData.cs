/*
 * A 16-byte PE resource data entry. OffsetToData is an RVA, and Size is the data's length in
 * bytes.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct ResourceData
    {
        public uint OffsetToData;
        public uint Size;
        public uint CodePage;
        public uint Reserved;
    }
}
