/*
 * A packed PE import directory entry of five 32-bit fields: lookup table, timestamp, forwarder
 * chain, name and address table.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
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
