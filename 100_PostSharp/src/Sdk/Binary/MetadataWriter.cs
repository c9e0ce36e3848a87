/*
 * Collects the string, user-string, GUID and blob heaps of a module's metadata, then writes the
 * whole metadata block. The block holds the root with its version string, the stream headers, the
 * compressed tables and the heap contents. Callers add entries through the token and WriteBlob
 * methods before calling WriteMetadata, because the heap sizes at that moment decide whether heap
 * indexes in the tables are two or four bytes wide. Stream headers are laid out first and filled
 * in through pointers once each stream's offset and size are known.
 */
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using System;
using System.Collections.Generic;
using System.Text;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Owns the four heap writers and, after WriteMetadata, the compressed tables; Dispose releases
    /// all of them.
    /// </summary>
    internal unsafe class MetadataWriter : IDisposable
    {
        /// <summary>
        /// When false, every heap index is written four bytes wide whatever the heap sizes; the
        /// flag is also passed to the blob and user-string writers.
        /// </summary>
        private readonly bool optimize;
        private readonly StringHeapWriter stringHeapWriter = new();
        private readonly BlobHeapWriter blobHeapWriter;
        private readonly UserStringHeapWriter userStringHeapWriter;
        private readonly GuidHeapWriter guidHeapWriter = new();

        /// <summary>
        /// Built by WriteMetadataTables with the final column widths, placed in memory inside the
        /// main writer, handed to the tables builder, and disposed by this writer.
        /// </summary>
        private MetadataTables? compressedTables;

        public MetadataWriter( bool optimize )
        {
            this.optimize = optimize;
            this.blobHeapWriter = new BlobHeapWriter( optimize );
            this.userStringHeapWriter = new UserStringHeapWriter( optimize );
        }

        /// <summary>
        /// A heap index can stay two bytes wide only while the heap's current size fits in a
        /// ushort, so this must run after every entry has been added.
        /// </summary>
        private HeapSizes GetHeapSizes()
        {
            if ( !optimize )
            {
                return HeapSizes.AllLarge;
            }
            else
            {
                var heapSizes = HeapSizes.None;
                // For example, a 70000-byte blob heap sets LargeBlob, while a 40000-byte string
                // heap leaves string indexes at two bytes.
                if ( blobHeapWriter.Writer.Offset > ushort.MaxValue )
                {
                    heapSizes |= HeapSizes.LargeBlob;
                }

                if ( guidHeapWriter.Writer.Offset > ushort.MaxValue )
                {
                    heapSizes |= HeapSizes.LargeGuid;
                }

                if ( stringHeapWriter.Writer.Offset > ushort.MaxValue )
                {
                    heapSizes |= HeapSizes.LargeString;
                }

                return heapSizes;
            }
        }

        public uint GetStringToken( string s )
        {
            return stringHeapWriter.GetString( s );
        }

        public uint GetGuidToken( Guid guid )
        {
            return guidHeapWriter.GetGuid( guid );
        }

        public ManagedBufferSegment GetGuidSegment( uint guidToken )
        {
            return guidHeapWriter.GetGuidSegment( guidToken );
        }

        public uint GetUserStringToken( LiteralString operand )
        {
            return userStringHeapWriter.GetUserString( operand );
        }

        public void WriteBlob( byte[] array,
                               MetadataRow row,
                               MetadataColumnBlob column )
        {
            blobHeapWriter.WriteMetadataColumnBlob( array,
                row,
                column );
        }

        /// <summary>
        /// Writes a blob through the callback and records it in the given row and column; the
        /// cache, size limit and reserve size pass unchanged to the blob heap writer.
        /// </summary>
        public void WriteBlob<T>( T declaration,
                                  WriteBlobHeapCallback<T> writeAction,
                                  MetadataRow row,
                                  MetadataColumnBlob? column,
                                  Dictionary<T, uint>? cache,
                                  int maxSize, int reserveSize )
        {
            blobHeapWriter.WriteMetadataColumnBlob( writeAction,
                declaration,
                row,
                column,
                cache,
                maxSize, reserveSize );
        }

        /// <summary>
        /// Same as the overload above, but returns the blob heap writer's result instead of storing
        /// it in a row.
        /// </summary>
        public uint WriteBlob<T>( T item,
                                  WriteBlobHeapCallback<T> writeAction,
                                  Dictionary<T, uint>? cache,
                                  int maxSize, int reserveSize )
        {
            return blobHeapWriter.Write( writeAction, item, cache, maxSize, reserveSize );
        }

        public void WriteMetadata( SegmentedBufferWriter mainWriter, IMetadataTablesBuilder tablesBuilder, MetadataProperties properties, int[]? referenceTableSizes = null )
        {
            // Start of the metadata root; every stream header offset is stored relative to this
            // position.
            var position = (uint) mainWriter.Offset;

            // The root and stream headers are written through raw pointers after later writes, so
            // space is reserved for them up front; the extra 256 bytes are headroom for the
            // version string and the stream names.
            mainWriter.Reserve(
                sizeof( CorMetadataRoot1 ) +
                sizeof( CorMetadataRoot2 ) +
                5 * sizeof( CorStreamHeader ) +
                256 );


            var root1 = (CorMetadataRoot1*) mainWriter.Move( sizeof( CorMetadataRoot1 ) );

            // Fixed signature value required at the start of a metadata root.
            root1->Signature = 0x424A5342u;
            root1->MajorVersion = (ushort) properties.MajorVersion;
            root1->MinorVersion = (ushort) properties.MinorVersion;

            string versionString = properties.VersionString;
            var versionStringBytes = Encoding.UTF8.GetBytes( versionString );
            // The stored length is the padded length: a 10-byte version string is recorded as 12,
            // and the Align call below adds the matching padding.
            root1->VersionStringLength = ( (uint) versionStringBytes.Length ).Align( 4 );

            mainWriter.WriteBytes( versionStringBytes );

            mainWriter.Align( 4 );

            // An empty heap gets neither a stream header nor data, which keeps the header count
            // and the written headers in step.
            int hasStrings = stringHeapWriter.IsEmpty ? 0 : 1;
            int hasUserStrings = userStringHeapWriter.IsEmpty ? 0 : 1;
            int hasBlobs = blobHeapWriter.IsEmpty ? 0 : 1;
            int hasGuids = guidHeapWriter.IsEmpty ? 0 : 1;
            int hasPdbStream = ( (IMetadataTablesBuilder) tablesBuilder ).HasPdbStream ? 1 : 0;

            var root2 = (CorMetadataRoot2*) mainWriter.Move( sizeof( CorMetadataRoot2 ) );

            // For example, with strings, blobs and GUIDs present but no user strings and no PDB
            // stream, the count is 1 + 1 + 1 + 1 = 4.
            root2->StreamNumber = (ushort) ( 1 /* tables */ + hasBlobs + hasGuids + hasStrings + hasUserStrings + hasPdbStream );

            // Write stream headers.
            mainWriter.Align( 4 );
            // The tables stream header is always present; WriteMetadataTables fills in its offset
            // and size.
            var metadataStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
            mainWriter.WriteNullTerminatedStringUtf8( "#~", Encoding.UTF8 );

            CorStreamHeader* stringsStreamHeader;
            if ( hasStrings != 0 )
            {
                mainWriter.Align( 4 );
                stringsStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
                mainWriter.WriteNullTerminatedStringUtf8( "#Strings", Encoding.UTF8 );
            }
            else
            {
                stringsStreamHeader = null;
            }

            CorStreamHeader* userStringsStreamHeader;

            if ( hasUserStrings != 0 )
            {
                mainWriter.Align( 4 );
                userStringsStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
                mainWriter.WriteNullTerminatedStringUtf8( "#US", Encoding.UTF8 );
            }
            else
            {
                userStringsStreamHeader = null;
            }

            
            CorStreamHeader* guidsStreamHeader;

            if ( hasGuids != 0 )
            {
                mainWriter.Align( 4 );
                guidsStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
                mainWriter.WriteNullTerminatedStringUtf8( "#GUID", Encoding.UTF8 );
            }
            else
            {
                guidsStreamHeader = null;
            }

            CorStreamHeader* blobsStreamHeader;
            if ( hasBlobs != 0 )
            {
                mainWriter.Align( 4 );
                blobsStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
                mainWriter.WriteNullTerminatedStringUtf8( "#Blob", Encoding.UTF8 );
            }
            else
            {
                blobsStreamHeader = null;
            }

            CorStreamHeader* pdbStreamHeader;
            if ( hasPdbStream != 0 )
            {
                mainWriter.Align( 4 );
                pdbStreamHeader = (CorStreamHeader*) mainWriter.Move( sizeof( CorStreamHeader ) );
                mainWriter.WriteNullTerminatedStringUtf8( "#Pdb", Encoding.UTF8 );
            }
            else
            {
                pdbStreamHeader = null;
            }

            // The tables follow the last header on a 4-byte boundary.
            mainWriter.Align( 4 );

            WriteMetadataTables( mainWriter, metadataStreamHeader, position, tablesBuilder, referenceTableSizes );

            // Heap data is appended in the order strings, user strings, blobs, GUIDs, PDB; this
            // need not match the header order because each header carries its own offset.
            if ( hasStrings != 0 )
            {
                mainWriter.Align( 4 );
                // The size is the heap's written length, taken before its buffer is included.
                stringsStreamHeader->Offset = (uint) mainWriter.Offset - position;
                stringsStreamHeader->Size = (uint) ( stringHeapWriter.Writer.Offset );
                mainWriter.Include( stringHeapWriter.Writer );
            }
            if ( hasUserStrings != 0 )
            {
                mainWriter.Align( 4 );
                userStringsStreamHeader->Offset = (uint) mainWriter.Offset - position;
                userStringsStreamHeader->Size = (uint) ( userStringHeapWriter.Writer.Offset );
                mainWriter.Include( userStringHeapWriter.Writer );
            }

            if ( hasBlobs != 0 )
            {
                mainWriter.Align( 4 );
                blobsStreamHeader->Offset = (uint) mainWriter.Offset - position;
                blobsStreamHeader->Size = (uint) ( blobHeapWriter.Writer.Offset );
                mainWriter.Include( blobHeapWriter.Writer );
            }

            if ( hasGuids != 0 )
            {
                mainWriter.Align( 4 );
                guidsStreamHeader->Offset = (uint) mainWriter.Offset - position;
                guidsStreamHeader->Size = (uint) ( guidHeapWriter.Writer.Offset );
                mainWriter.Include( guidHeapWriter.Writer );
            }

            if ( hasPdbStream != 0 )
            {
                mainWriter.Align( 4 );

                // The PDB stream's size is only known after the builder writes it, so it is
                // measured from the offsets before and after.
                int oldOffset = mainWriter.Offset;
                pdbStreamHeader->Offset = (uint) oldOffset - position;
                tablesBuilder.WritePdbMetadataStream( mainWriter );
                pdbStreamHeader->Size = (uint) ( mainWriter.Offset - oldOffset );
            }
        }

        /// <summary>
        /// Writes the tables stream header, one row count per non-empty table, then the compressed
        /// tables themselves directly into the main writer's memory.
        /// </summary>
        private void WriteMetadataTables( SegmentedBufferWriter mainWriter, CorStreamHeader* metadataStreamHeader, uint metadataOffset,
                                          IMetadataTablesBuilder tablesBuilder, int[]? referenceTableSizes = null )
        {
            int position = mainWriter.Offset;

            // Write position-dependent fields.
            metadataStreamHeader->Offset = (uint) position - metadataOffset;

            // Compute properties depending on the current context.
            var heapSizes = GetHeapSizes();
            // Heap sizes are taken here, after all heaps are filled, because they fix the width of
            // every heap index column in the compressed layout.
            var tableSizes = tablesBuilder.GetTableSizes();

            // Write native structure.
            mainWriter.Reserve( sizeof( CorMetadataTablesHeader ) + 256 );
            var tableHeader = (CorMetadataTablesHeader*) mainWriter.Move( sizeof( CorMetadataTablesHeader ) );

            tableHeader->HeapSizes = heapSizes;
            tableHeader->MajorVersion = 2;
            tableHeader->MinorVersion = 0;
            // Set to this fixed value in the tables header.
            tableHeader->Reserved2 = 0x10;
            tableHeader->SetValidTables( tableSizes );

            // Row counts are written only for tables with rows, in table order, matching the
            // valid-table mask set just above.
            foreach ( int size in tableSizes )
            {
                if ( size > 0 )
                {
                    mainWriter.WriteInt32( size );
                }
            }

            // Sorted bits are masked by the valid bits so a table without rows is never flagged as
            // sorted.
            tableHeader->SortedTables.Value = tablesBuilder.Tables.GetSortedTables().Value & tableHeader->ValidTables.Value;

            // Computes the compressed layout from the heap sizes, row counts, sorted mask and
            // optional reference table sizes; TotalSize is then known.
            compressedTables = MetadataTables.GetInstance( this, heapSizes, tableSizes, tableHeader->SortedTables, referenceTableSizes );

            var compressedTableHeaderPointer = mainWriter.Move( (int) compressedTables.TotalSize );
            // The compressed tables are pointed at the space just moved over, so the Copy below
            // writes rows straight into the output.
            compressedTables.SetAddress( (IntPtr) compressedTableHeaderPointer );

            MetadataTables.Copy( tablesBuilder.Tables, compressedTables );
            // The builder receives the compressed tables, while this writer keeps the reference
            // and disposes it.
            tablesBuilder.SetCompressedTables( compressedTables );

            metadataStreamHeader->Size = (uint) ( mainWriter.Offset - position );
        }


        /// <summary>
        /// Releases the four heap writers and the compressed tables if WriteMetadataTables created
        /// them.
        /// </summary>
        public void Dispose()
        {
            this.userStringHeapWriter.Dispose();
            this.stringHeapWriter.Dispose();
            this.guidHeapWriter.Dispose();
            this.blobHeapWriter.Dispose();
            this.compressedTables?.Dispose();
        }
    }


}
