using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    /// <summary>
    /// A set of metadata tables as a 64-bit mask, bit n standing for the table of ordinal n (the Valid and Sorted
    /// fields of the <c>#~</c> stream header).
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct MetadataTableMask
    {
        public ulong Value;

        public MetadataTableMask( ulong value )
        {
            this.Value = value;
        }

        public bool Contains( int ordinal ) => ( this.Value & ( 1UL << ordinal ) ) != 0;

        public bool Contains( MetadataTableOrdinal ordinal ) => this.Contains( (int) ordinal );
    }

    /// <summary>
    /// The fixed start of the metadata root (ECMA-335 II.24.2.1); the version string follows, then <see cref="CorMetadataRoot2"/>.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMetadataRoot1
    {
        public uint Signature;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public uint Reserved;
        public uint VersionStringLength;
    }

    /// <summary>
    /// The header of the <c>#~</c> stream (ECMA-335 II.24.2.6); the row counts of the valid tables follow it.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMetadataTablesHeader
    {
        public uint Reserved;
        public byte MajorVersion;
        public byte MinorVersion;
        public HeapSizes HeapSizes;
        public byte Reserved2;
        public MetadataTableMask ValidTables;
        public MetadataTableMask SortedTables;

        /// <summary>
        /// Marks as valid the tables that have rows.
        /// </summary>
        public void SetValidTables( int[] tableSizes )
        {
            ulong mask = 0;
            for ( int i = 0; i < tableSizes.Length && i < 64; i++ )
            {
                if ( tableSizes[i] > 0 )
                {
                    mask |= 1UL << i;
                }
            }

            this.ValidTables.Value = mask;
        }
    }
}
