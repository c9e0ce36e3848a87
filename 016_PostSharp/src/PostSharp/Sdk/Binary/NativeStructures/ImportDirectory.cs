/*
 * One 20-byte PE import descriptor. Its RVAs locate the lookup table, the imported module's name,
 * and the import address table.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct ImportDirectory
    {
        public uint ImportLookupTableRVA;
        public uint Timestamp;
        public uint ForwarderChain;
        public uint NameRVA;
        public uint ImportAddressTableRVA;
    }
}
