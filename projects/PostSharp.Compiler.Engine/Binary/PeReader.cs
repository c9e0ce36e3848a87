/*
 * Parses a managed PE image that already sits in memory in file layout. GetPeReader checks the
 * MS-DOS header, the PE signature, the optional-header kind and the CLI directory, and answers
 * null at the first check that fails. It then reads the CLI header and the metadata root and keeps
 * the resource directory and a copy of the debug entries. Every later read of a relative virtual
 * address goes through GetAddress, which maps it to the file through the section headers.
 * ReadUnmanagedResources walks the resource tree with GetEntries, and GetEmbeddedPdbBytes inflates
 * an embedded portable PDB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Reads the PE structure of a managed image held in a <see cref="FileImage"/> (file layout): headers, sections,
    /// the CLI header, the metadata root and the debug directory.
    /// </summary>
    internal sealed unsafe class PeReader
    {
        private const uint peSignature = 0x00004550;
        private const int clrDirectoryIndex = 14;
        private const int debugDirectoryIndex = 6;
        private const int resourceDirectoryIndex = 2;
        private const uint embeddedPdbSignature = 0x4244504D; // "MPDB"

        private readonly byte* baseAddress;
        private readonly long size;
        private readonly SectionHeader* sections;
        private readonly int sectionCount;
        private DataDirectory resourceDirectory;

        private PeReader( FileImage image, long size, SectionHeader* sections, int sectionCount )
        {
            this.Image = image;
            this.baseAddress = (byte*) image.BaseAddress;
            this.size = size;
            this.sections = sections;
            this.sectionCount = sectionCount;
        }

        /// <summary>
        /// Gets the image being read.
        /// </summary>
        public FileImage Image { get; }

        /// <summary>
        /// Gets the properties read from the PE and CLI headers and from the metadata root.
        /// </summary>
        public ImageProperties ImageProperties { get; private set; }

        /// <summary>
        /// Gets the reader of the module's metadata.
        /// </summary>
        public MetadataReader MetadataReader { get; private set; }

        /// <summary>
        /// Gets the CLI header's entry point (a MethodDef or File token; null for a library).
        /// </summary>
        public MetadataToken EntryPointToken { get; private set; }

        /// <summary>
        /// Gets the entries of the debug directory.
        /// </summary>
        public DebugDirectory[] DebugDirectories { get; private set; } = Array.Empty<DebugDirectory>();

        /// <summary>
        /// Opens an image.
        /// </summary>
        /// <returns>A reader, or <c>null</c> if the image is no managed PE file.</returns>
        public static PeReader GetPeReader( FileImage image )
        {
            long size = GetSize( image );
            byte* start = (byte*) image.BaseAddress;

            // DosHeader.Size (0x80) covers the 64-byte header, so NewExeHeaderRva at offset 0x3C
            // can be read once this check passes.
            if ( start == null || size < DosHeader.Size || start[0] != 'M' || start[1] != 'Z' )
            {
                return null;
            }

            uint ntOffset = ( (DosHeader*) start )->NewExeHeaderRva;
            // Room is checked for the larger optional header, so the fields of either kind can be
            // read later. The uint offset plus the int sizes are added as long, so a huge offset
            // cannot wrap to a small sum.
            if ( ntOffset + sizeof(NtHeader) + sizeof(OptionalHeader64) > size )
            {
                return null;
            }

            var ntHeader = (NtHeader*) ( start + ntOffset );
            if ( ntHeader->Signature != peSignature )
            {
                return null;
            }

            byte* optionalHeader = (byte*) ( ntHeader + 1 );
            // The first field of the optional header picks which of the two layouts is read below.
            var kind = *(PeKind*) optionalHeader;
            var properties = new ImageProperties
            {
                TargetMachine = ntHeader->Machine,
                LargeAddressAware = ( ntHeader->Characteristics & ImageFileCharacteristics.IMAGE_FILE_LARGE_ADDRESS_AWARE ) != 0,
                Kind = kind
            };

            DataDirectory* directories;
            uint directoryCount;
            ushort dllFlags;

            // Both cases copy the same fields. They differ because PE32+ widens the image base and
            // the stack and heap sizes to 64 bits and has no BaseOfData, so the data directories
            // start at a different offset. Any other magic value is not a layout this reader
            // knows.
            switch ( kind )
            {
                case PeKind.Pe32:
                    {
                        var header = (OptionalHeader32*) optionalHeader;
                        properties.LinkerMajorVersion = header->LinkerMajorVersion;
                        properties.LinkerMinorVersion = header->LinkerMinorVersion;
                        properties.BaseAddress = header->ImageBase;
                        properties.SectionAlignment = header->SectionAlignment;
                        properties.FileAlignment = header->FileAlignment;
                        properties.OperatingSystemMajorVersion = header->OsMajor;
                        properties.OperatingSystemMinorVersion = header->OsMinor;
                        properties.ImageMajorVersion = header->UserMajor;
                        properties.ImageMinorVersion = header->UserMinor;
                        properties.SubsystemMajorVersion = header->SubsysMajor;
                        properties.SubsystemMinorVersion = header->SubsysMinor;
                        properties.Subsystem = header->Subsystem;
                        properties.StackReserve = header->StackReserveSize;
                        properties.StackCommit = header->StackCommitSize;
                        properties.HeapReserve = header->HeapReserveSize;
                        properties.HeapCommit = header->HeapCommitSize;
                        dllFlags = header->DllFlags;
                        directoryCount = header->NumberOfDataDirectories;
                        directories = (DataDirectory*) ( header + 1 );
                        break;
                    }

                case PeKind.Pe32Plus:
                    {
                        var header = (OptionalHeader64*) optionalHeader;
                        properties.LinkerMajorVersion = header->LinkerMajorVersion;
                        properties.LinkerMinorVersion = header->LinkerMinorVersion;
                        properties.BaseAddress = header->ImageBase;
                        properties.SectionAlignment = header->SectionAlignment;
                        properties.FileAlignment = header->FileAlignment;
                        properties.OperatingSystemMajorVersion = header->OsMajor;
                        properties.OperatingSystemMinorVersion = header->OsMinor;
                        properties.ImageMajorVersion = header->UserMajor;
                        properties.ImageMinorVersion = header->UserMinor;
                        properties.SubsystemMajorVersion = header->SubsysMajor;
                        properties.SubsystemMinorVersion = header->SubsysMinor;
                        properties.Subsystem = header->Subsystem;
                        properties.StackReserve = header->StackReserveSize;
                        properties.StackCommit = header->StackCommitSize;
                        properties.HeapReserve = header->HeapReserveSize;
                        properties.HeapCommit = header->HeapCommitSize;
                        dllFlags = header->DllFlags;
                        directoryCount = header->NumberOfDataDirectories;
                        directories = (DataDirectory*) ( header + 1 );
                        break;
                    }

                default:
                    return null;
            }

            properties.SupportsHighEntropyVirtualAddresses = ( dllFlags & 0x0020 ) != 0;
            properties.RequiresAppContainer = ( dllFlags & 0x1000 ) != 0;
            properties.SupportsControlFlowGuard = ( dllFlags & 0x4000 ) != 0;

            // A directory at or beyond NumberOfDataDirectories is never read. A missing CLI
            // directory, or one with a zero RVA, means there is no CLI header.
            if ( directoryCount <= clrDirectoryIndex || directories[clrDirectoryIndex].Rva == 0 )
            {
                // A native image.
                return null;
            }

            // Section headers follow the optional header at its declared size, which includes the
            // data directories, so sizeof of the header struct would not reach them.
            var sections = (SectionHeader*) ( optionalHeader + ntHeader->OptionalHeaderSize );
            // The reader is built before the CLI header is read because GetAddress needs the
            // section table.
            var reader = new PeReader( image, size, sections, ntHeader->NumberOfSections );

            // GetAddress answers null unless the whole CLI header fits inside one section's range
            // and inside the file.
            var corHeader = (CorHeader*) reader.GetAddress( directories[clrDirectoryIndex].Rva, (uint) sizeof(CorHeader) );
            if ( corHeader == null )
            {
                return null;
            }

            properties.Attributes = (ImageAttributes) corHeader->Flags;
            properties.RuntimeMajorVersion = corHeader->MajorRuntimeVersion;
            properties.RuntimeMinorVersion = corHeader->MinorRuntimeVersion;
            reader.EntryPointToken = new MetadataToken( corHeader->EntryPointToken );

            byte* metadataRoot = reader.GetAddress( corHeader->Metadata.Rva, corHeader->Metadata.Size );
            var metadataReader = new MetadataReader();
            if ( metadataRoot == null || !metadataReader.Initialize( (IntPtr) metadataRoot, image ) )
            {
                return null;
            }

            properties.MetadataProperties = metadataReader.MetadataProperties;
            reader.MetadataReader = metadataReader;
            reader.ImageProperties = properties;

            // Without a resource directory the field keeps its zero default, and
            // ReadUnmanagedResources then returns an empty list.
            if ( directoryCount > resourceDirectoryIndex )
            {
                reader.resourceDirectory = directories[resourceDirectoryIndex];
            }

            if ( directoryCount > debugDirectoryIndex && directories[debugDirectoryIndex].Size > 0 )
            {
                var debug = directories[debugDirectoryIndex];
                var entries = (DebugDirectory*) reader.GetAddress( debug.Rva, debug.Size );
                if ( entries != null )
                {
                    // The entry count is the directory size divided by the entry size, so a
                    // trailing partial entry is dropped. The entries are copied into a managed
                    // array rather than kept as pointers into the image.
                    reader.DebugDirectories = new DebugDirectory[debug.Size / sizeof(DebugDirectory)];
                    for ( int i = 0; i < reader.DebugDirectories.Length; i++ )
                    {
                        reader.DebugDirectories[i] = entries[i];
                    }
                }
            }

            return reader;
        }

        /// <summary>
        /// An image of any other kind gets long.MaxValue, so the size checks in GetPeReader and
        /// GetAddress never reject it.
        /// </summary>
        private static long GetSize( FileImage image )
            => image switch
            {
                MappedFileImage mapped => mapped.Size,
                LocalAllocFileImage localAlloc => localAlloc.Size,
                ManagedMemoryFileImage managed => managed.Buffer.Length,
                _ => long.MaxValue
            };

        /// <summary>
        /// Gets the address in the file of a relative virtual address.
        /// </summary>
        /// <returns>The address, or <c>null</c> if the range lies in no section's raw data.</returns>
        public byte* GetAddress( uint rva, uint length = 0 )
        {
            for ( int i = 0; i < this.sectionCount; i++ )
            {
                var section = this.sections + i;
                // The first section whose virtual range contains the whole span [rva, rva +
                // length) wins. That range is sized by the larger of VirtualSize and
                // SizeOfRawData. Example: VirtualAddress 0x2000, PointerToRawData 0x400, rva
                // 0x2100 gives file offset 0x2100 − 0x2000 + 0x400 = 0x500.
                if ( rva >= section->VirtualAddress && rva + length <= section->VirtualAddress + Math.Max( section->VirtualSize, section->SizeOfRawData ) )
                {
                    long offset = (long) rva - section->VirtualAddress + section->PointerToRawData;
                    // The span must also end inside the image bytes, because a section's range may
                    // reach past the end of the file.
                    if ( offset + length > this.size )
                    {
                        return null;
                    }

                    return this.baseAddress + offset;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the unmanaged (Win32) resources of the resource section: the three levels of its directory (type,
        /// name, language), each leaf a resource whose bytes are copied.
        /// </summary>
        public List<UnmanagedResource> ReadUnmanagedResources()
        {
            var resources = new List<UnmanagedResource>();
            var section = (ResourceDirectory*) this.GetAddress( this.resourceDirectory.Rva, this.resourceDirectory.Size );
            // A zero-size directory yields an empty list even when the RVA happens to map.
            if ( section == null || this.resourceDirectory.Size == 0 )
            {
                return resources;
            }

            // The top level names resource types. Only entries that point at a subdirectory are
            // followed; an entry that points straight at data has a zero directory address and is
            // skipped.
            foreach ( var (type, typeDirectoryAddress, _) in GetEntries( section, section ) )
            {
                var typeDirectory = (ResourceDirectory*) typeDirectoryAddress;
                if ( typeDirectory == null )
                {
                    continue;
                }

                // The version stored in the type directory is given to every resource under that
                // type.
                var version = new Version( typeDirectory->MajorVersion, typeDirectory->MinorVersion );

                foreach ( var (name, nameDirectoryAddress, _) in GetEntries( section, typeDirectory ) )
                {
                    var nameDirectory = (ResourceDirectory*) nameDirectoryAddress;
                    if ( nameDirectory == null )
                    {
                        continue;
                    }

                    // The third level is expected to point at data entries; entries there that
                    // point at subdirectories are skipped.
                    foreach ( var (language, _, dataAddress) in GetEntries( section, nameDirectory ) )
                    {
                        var data = (ResourceData*) dataAddress;
                        if ( data == null )
                        {
                            continue;
                        }

                        // A data entry's OffsetToData is an RVA and goes through GetAddress.
                        // Directory and name offsets, by contrast, are relative to the section
                        // start.
                        byte* bytes = this.GetAddress( data->OffsetToData, data->Size );
                        var content = new byte[data->Size];
                        for ( int i = 0; i < content.Length; i++ )
                        {
                            content[i] = bytes[i];
                        }

                        resources.Add( new RawUnmanagedResource( name, type, (int) data->CodePage, language.Id, version, 0, content ) );
                    }
                }
            }

            return resources;
        }

        /// <summary>
        /// Gets the entries of a resource directory: their names, and the address of the subdirectory or of the data
        /// entry each points to (the other one zero).
        /// </summary>
        private static List<(UnmanagedResourceName Name, IntPtr Directory, IntPtr Data)> GetEntries( ResourceDirectory* section, ResourceDirectory* directory )
        {
            var entries = new List<(UnmanagedResourceName, IntPtr, IntPtr)>();
            // The entries follow the directory header directly, and named and numbered entries are
            // read as one run of their combined count.
            var entry = (ResourceDirectoryEntry*) ( directory + 1 );
            int count = directory->NumberOfNamedEntries + directory->NumberOfIdEntries;

            for ( int i = 0; i < count; i++, entry++ )
            {
                UnmanagedResourceName name;
                if ( entry->IsName )
                {
                    // With the high bit masked off, the name offset is relative to the section
                    // start. It points at a 16-bit length in UTF-16 code units, and the characters
                    // begin two bytes later.
                    byte* nameAddress = (byte*) section + ( entry->NameOrId & 0x7FFFFFFF );
                    name = new UnmanagedResourceName( new string( (char*) ( nameAddress + 2 ), 0, *(ushort*) nameAddress ) );
                }
                else
                {
                    name = new UnmanagedResourceName( entry->Id );
                }

                // Offset strips the directory flag. IsDirectory then decides which of the two
                // address slots gets the target and which stays zero.
                byte* target = (byte*) section + entry->Offset;
                entries.Add( entry->IsDirectory ? (name, (IntPtr) target, IntPtr.Zero) : (name, IntPtr.Zero, (IntPtr) target) );
            }

            return entries;
        }

        /// <summary>
        /// Gets the portable PDB embedded in the image (debug directory entry of type 17), decompressed.
        /// </summary>
        /// <returns>The PDB bytes, or <c>null</c> if the image embeds none.</returns>
        public byte[] GetEmbeddedPdbBytes()
        {
            foreach ( var entry in this.DebugDirectories )
            {
                // Entries of any other type are skipped, and so are data blocks under 8 bytes,
                // which cannot hold the signature and the size read below.
                if ( entry.Type != DebugDirectoryType.EmbeddedPortablePdb || entry.SizeOfData < 8 )
                {
                    continue;
                }

                // PointerToRawData is a file offset, so it is added to the base address directly
                // instead of being mapped through GetAddress.
                byte* data = this.baseAddress + entry.PointerToRawData;
                if ( *(uint*) data != embeddedPdbSignature )
                {
                    continue;
                }

                // The inflated size follows the 4-byte signature, and the deflate stream starts
                // right after it at byte 8.
                int uncompressedSize = *(int*) ( data + 4 );
                var result = new byte[uncompressedSize];

                using ( var compressed = new UnmanagedMemoryStream( data + 8, entry.SizeOfData - 8 ) )
                using ( var deflate = new DeflateStream( compressed, CompressionMode.Decompress ) )
                {
                    int read = 0;
                    // Read may return fewer bytes than asked for, so the loop runs until the
                    // buffer is full. A zero return means the compressed data ended early. Any
                    // compressed data left after uncompressedSize bytes is not read.
                    while ( read < uncompressedSize )
                    {
                        int n = deflate.Read( result, read, uncompressedSize - read );
                        if ( n == 0 )
                        {
                            throw new BadImageFormatException( $"The embedded PDB of '{this.Image.Name}' is truncated." );
                        }

                        read += n;
                    }
                }

                // The first entry that passes both checks supplies the result, and any later
                // embedded PDB entries are ignored.
                return result;
            }

            return null;
        }
    }
}
