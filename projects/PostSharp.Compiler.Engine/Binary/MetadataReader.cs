using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Reads the metadata root of a module or of a standalone portable PDB (ECMA-335 II.24.2): locates its streams
    /// and gives the heaps' values (strings, blobs, GUIDs, user strings) by offset. The tables themselves are read
    /// through <see cref="Metadata.MetadataTables"/>.
    /// </summary>
    internal sealed unsafe class MetadataReader
    {
        private const uint metadataSignature = 0x424A5342;

        private readonly Dictionary<int, string> strings = new();

        private byte* stringHeap;
        private int stringHeapSize;
        private byte* userStringHeap;
        private int userStringHeapSize;
        private byte* blobHeap;
        private int blobHeapSize;
        private byte* guidHeap;
        private int guidHeapSize;

        /// <summary>
        /// Gets the image the metadata belongs to.
        /// </summary>
        public FileImage Image { get; private set; }

        /// <summary>
        /// Gets the name of the image, for messages.
        /// </summary>
        public string ImageName => this.Image?.Name;

        /// <summary>
        /// Gets the address of the metadata root.
        /// </summary>
        public IntPtr MetadataRoot { get; private set; }

        /// <summary>
        /// Gets the version fields of the metadata root.
        /// </summary>
        public MetadataProperties MetadataProperties { get; private set; }

        /// <summary>
        /// Gets the heap-size flags of the tables stream.
        /// </summary>
        public HeapSizes HeapSizes { get; private set; }

        /// <summary>
        /// Gets the row count of every table, by ordinal (64 entries).
        /// </summary>
        public int[] TableSizes { get; } = new int[64];

        /// <summary>
        /// Gets the tables marked sorted in the tables stream.
        /// </summary>
        public MetadataTableMask SortedTables { get; private set; }

        /// <summary>
        /// Gets the address of the first row of the first table.
        /// </summary>
        public IntPtr TablesAddress { get; private set; }

        /// <summary>
        /// Gets, for a portable PDB, the row counts of the module's type-system tables (from the <c>#Pdb</c> stream);
        /// otherwise null.
        /// </summary>
        public int[] ReferencedTableSizes { get; private set; }

        /// <summary>
        /// Gets, for a portable PDB, the 20-byte PDB id; otherwise null.
        /// </summary>
        public byte[] PdbId { get; private set; }

        /// <summary>
        /// Gets, for a portable PDB, the entry point the debugger should stop at; otherwise a null token.
        /// </summary>
        public MetadataToken UserEntryPoint { get; private set; }

        /// <summary>
        /// Reads the metadata root at a given address.
        /// </summary>
        /// <returns><c>false</c> if no metadata root stands there.</returns>
        public bool Initialize( IntPtr metadataRoot, FileImage image )
        {
            this.Image = image;
            this.MetadataRoot = metadataRoot;

            var root1 = (CorMetadataRoot1*) metadataRoot;
            if ( root1->Signature != metadataSignature )
            {
                return false;
            }

            byte* versionString = (byte*) ( root1 + 1 );
            int versionLength = 0;
            while ( versionLength < root1->VersionStringLength && versionString[versionLength] != 0 )
            {
                versionLength++;
            }

            this.MetadataProperties = new MetadataProperties
            {
                MajorVersion = root1->MajorVersion,
                MinorVersion = root1->MinorVersion,
                VersionString = Encoding.UTF8.GetString( versionString, versionLength )
            };

            var root2 = (CorMetadataRoot2*) ( versionString + root1->VersionStringLength );
            byte* position = (byte*) ( root2 + 1 );
            byte* tablesStream = null;

            for ( int i = 0; i < root2->StreamNumber; i++ )
            {
                var header = (CorStreamHeader*) position;
                byte* name = (byte*) ( header + 1 );
                int nameLength = 0;
                while ( name[nameLength] != 0 )
                {
                    nameLength++;
                }

                string streamName = Encoding.ASCII.GetString( name, nameLength );
                byte* streamAddress = (byte*) metadataRoot + header->Offset;
                int streamSize = (int) header->Size;

                switch ( streamName )
                {
                    case "#~":
                    case "#-":
                        tablesStream = streamAddress;
                        break;

                    case "#Strings":
                        this.stringHeap = streamAddress;
                        this.stringHeapSize = streamSize;
                        break;

                    case "#US":
                        this.userStringHeap = streamAddress;
                        this.userStringHeapSize = streamSize;
                        break;

                    case "#Blob":
                        this.blobHeap = streamAddress;
                        this.blobHeapSize = streamSize;
                        break;

                    case "#GUID":
                        this.guidHeap = streamAddress;
                        this.guidHeapSize = streamSize;
                        break;

                    case "#Pdb":
                        this.ReadPdbStream( streamAddress );
                        break;
                }

                // The name is null-terminated and padded to a multiple of 4 bytes.
                position = name + ( ( nameLength + 4 ) & ~3 );
            }

            if ( tablesStream == null )
            {
                return false;
            }

            this.ReadTablesHeader( (CorMetadataTablesHeader*) tablesStream );
            return true;
        }

        private void ReadTablesHeader( CorMetadataTablesHeader* header )
        {
            this.HeapSizes = header->HeapSizes;
            this.SortedTables = header->SortedTables;

            int* rowCount = (int*) ( header + 1 );
            for ( int i = 0; i < 64; i++ )
            {
                if ( header->ValidTables.Contains( i ) )
                {
                    this.TableSizes[i] = *rowCount;
                    rowCount++;
                }
            }

            // Uncompressed (#-) streams written with the extra-data flag hold 4 more bytes before the rows.
            if ( ( (byte) header->HeapSizes & 0x40 ) != 0 )
            {
                rowCount++;
            }

            this.TablesAddress = (IntPtr) rowCount;
        }

        private void ReadPdbStream( byte* stream )
        {
            this.PdbId = new byte[20];
            for ( int i = 0; i < 20; i++ )
            {
                this.PdbId[i] = stream[i];
            }

            this.UserEntryPoint = new MetadataToken( *(uint*) ( stream + 20 ) );
            ulong referencedTables = *(ulong*) ( stream + 24 );
            int* rowCount = (int*) ( stream + 32 );

            this.ReferencedTableSizes = new int[64];
            for ( int i = 0; i < 64; i++ )
            {
                if ( ( referencedTables & ( 1UL << i ) ) != 0 )
                {
                    this.ReferencedTableSizes[i] = *rowCount;
                    rowCount++;
                }
            }
        }

        /// <summary>
        /// Gets the string at an offset of the <c>#Strings</c> heap.
        /// </summary>
        public string GetString( int offset )
        {
            if ( offset < 0 || offset >= this.stringHeapSize )
            {
                throw new BadImageFormatException( $"Invalid offset {offset} in the string heap of '{this.ImageName}'." );
            }

            lock ( this.strings )
            {
                if ( !this.strings.TryGetValue( offset, out var value ) )
                {
                    byte* start = this.stringHeap + offset;
                    int length = 0;
                    while ( offset + length < this.stringHeapSize && start[length] != 0 )
                    {
                        length++;
                    }

                    value = Encoding.UTF8.GetString( start, length );
                    this.strings.Add( offset, value );
                }

                return value;
            }
        }

        /// <summary>
        /// Gets the bytes of the blob at an offset of the <c>#Blob</c> heap (without its length prefix).
        /// </summary>
        public NativeBuffer GetBlobHeapSegment( int offset )
        {
            if ( offset < 0 || offset >= this.blobHeapSize )
            {
                throw new BadImageFormatException( $"Invalid offset {offset} in the blob heap of '{this.ImageName}'." );
            }

            byte* start = this.blobHeap + offset;
            int length = ReadCompressedLength( ref start );
            return new NativeBuffer( (IntPtr) start, length );
        }

        /// <summary>
        /// Gets the GUID of a one-based index of the <c>#GUID</c> heap; 0 gives <see cref="Guid.Empty"/>.
        /// </summary>
        public Guid GetGuid( int index )
        {
            if ( index == 0 )
            {
                return Guid.Empty;
            }

            if ( index < 0 || index * 16 > this.guidHeapSize )
            {
                throw new BadImageFormatException( $"Invalid index {index} in the GUID heap of '{this.ImageName}'." );
            }

            var bytes = new byte[16];
            byte* start = this.guidHeap + ( index - 1 ) * 16;
            for ( int i = 0; i < 16; i++ )
            {
                bytes[i] = start[i];
            }

            return new Guid( bytes );
        }

        /// <summary>
        /// Gets the string at an offset of the <c>#US</c> heap (the operand of <c>ldstr</c>, without the token type).
        /// </summary>
        public string GetUserString( int offset )
        {
            if ( offset < 0 || offset >= this.userStringHeapSize )
            {
                throw new BadImageFormatException( $"Invalid offset {offset} in the user string heap of '{this.ImageName}'." );
            }

            byte* start = this.userStringHeap + offset;
            int length = ReadCompressedLength( ref start );

            // The last byte flags strings that need more than 8-bit handling; it is no character.
            return new string( (char*) start, 0, length / 2 );
        }

        private static int ReadCompressedLength( ref byte* position )
        {
            byte first = position[0];
            if ( ( first & 0x80 ) == 0 )
            {
                position += 1;
                return first;
            }

            if ( ( first & 0xC0 ) == 0x80 )
            {
                int value = ( ( first & 0x3F ) << 8 ) | position[1];
                position += 2;
                return value;
            }

            int large = ( ( first & 0x1F ) << 24 ) | ( position[1] << 16 ) | ( position[2] << 8 ) | position[3];
            position += 4;
            return large;
        }
    }
}
