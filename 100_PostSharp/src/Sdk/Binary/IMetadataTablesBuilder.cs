/*
 * Builds metadata tables: it reports table sizes, exposes the tables, accepts a compressed
 * replacement, and can write a PDB metadata stream.
 */
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{
    internal interface IMetadataTablesBuilder
    {
        int[] GetTableSizes();
        MetadataTables Tables { get; }
        void SetCompressedTables( MetadataTables compressedTables );

        bool HasPdbStream { get; }

        void WritePdbMetadataStream( SegmentedBufferWriter mainWriter );
    }
}
