/*
 * Serializes a ModuleDeclaration into a PE/COFF image file on disk, then optionally strong-name
 * signs it. Write first counts the sections, then builds the DOS, NT and optional headers, the
 * section headers and each section, in that order, in one growing main buffer. Header structures
 * are filled through raw pointers into that buffer, so fields marked "Set later" can be patched
 * once later content exists. Metadata strings, user strings, GUIDs, blobs and managed resources
 * are collected in separate heap writers and copied into the metadata area. The final file is
 * written in one pass; a strong-name signature is then patched into space reserved for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PostSharp.Sdk;
using PostSharp.Hosting;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    internal sealed partial class ImageWriter : IDisposable
    {
        /// <summary>
        /// Memory alignment for every section: virtual addresses and aligned virtual sizes are
        /// rounded up to this, while file offsets use the module's FileAlignment.
        /// </summary>
        private const uint sectionAlignment = 8192;

        private readonly ModuleDeclaration module;
        private unsafe NtHeader* ntHeader;
        private ushort numberOfSections;
        private unsafe OptionalHeader32* optionalHeader32;
        private unsafe OptionalHeader64* optionalHeader64;
        private unsafe DataDirectories* dataDirectories;
        private unsafe SectionHeader* textSectionHeader;
        private unsafe SectionHeader* resourceSectionHeader;
        private unsafe SectionHeader* relocationSectionHeader;
        private unsafe SectionHeader* dataSectionHeader;
        /// <summary>
        /// Seconds since the Unix epoch, truncated to uint; the same value goes into the NT header
        /// and the debug directory.
        /// </summary>
        private readonly uint timeStamp = (uint)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

        private unsafe void* thunkTable;

        private readonly BlobHeapWriter blobHeapWriter;
        private readonly UserStringHeapWriter userStringHeapWriter;
        private readonly StringHeapWriter stringHeapWriter = new StringHeapWriter();
        private readonly GuidHeapWriter guidHeapWriter = new GuidHeapWriter();
        private readonly ManagedBufferWriter managedResourceWriter = new ManagedBufferWriter(32);
        private readonly ManagedBufferWriter mainWriter = new ManagedBufferWriter();

        private unsafe CorHeader* corHeader;

        private unsafe ImportDirectory* importDirectory;

        /// <summary>
        /// Difference between the virtual address and the file offset of the section being written;
        /// SetSectionStart uses it so each new section's virtual address lies past the previous
        /// one.
        /// </summary>
        private uint rvaOffsetDiff;
        /// <summary>
        /// File offset of the absolute thunk address that WriteEntryPoint writes after the jump
        /// opcode.
        /// </summary>
        private int fixupOffset;
        private ModuleWriter moduleWriter;
        private bool hasDataSection;
        private readonly StrongNameKey strongNameKey;
        private readonly StrongNameOptions strongNameOptions;
        /// <summary>
        /// Wraps a section header pointer with implicit conversions both ways, so arrays of it can
        /// be used as if they held the pointers themselves.
        /// </summary>
        private struct SectionHeaderPointer
        {
            public readonly unsafe SectionHeader* Pointer;

            unsafe SectionHeaderPointer(SectionHeader* pointer)
            {
                this.Pointer = pointer;
            }

            public static unsafe implicit operator SectionHeaderPointer(SectionHeader* header)
            {
                return new SectionHeaderPointer(header);
            }

            public static unsafe implicit operator SectionHeader*(SectionHeaderPointer header)
            {
                return header.Pointer;
            }
        }

        private SectionHeaderPointer[] dataSections;
        private SectionHeaderPointer[] allSections;
        private readonly bool strongNameSign;
        private int strongNameOffset;
        private StrongNameKeyInfo strongNameKeyInfo;
        private int debugDirectoryOffset;
        private unsafe DebugDirectory* debugDirectory;
        private int debugDirectorySize;

        public ImageWriter( ModuleDeclaration module, string imageFileName, ILWriterCompatibility compatibility,
            StrongNameOptions strongNameOptions, StrongNameKey strongNameKey)
        {
            this.module = module;
            this.Compatibility = compatibility;

            // The DisableOptimizations flag is passed to the blob and user-string heap writers and
            // also makes GetHeapSizes use four-byte indexes for every heap.
            bool enableOptimizations = (compatibility & ILWriterCompatibility.DisableOptimizations) == 0;
            this.blobHeapWriter = new BlobHeapWriter(enableOptimizations);
            this.userStringHeapWriter = new UserStringHeapWriter(enableOptimizations);
            this.strongNameKey = strongNameKey;
            this.strongNameOptions = strongNameOptions;

            this.ImageFileName = imageFileName;

            moduleWriter = new ModuleWriter(this);

            // Signing is planned only when the Sign option is set and the key has a private part;
            // this flag decides whether WriteCorHeader sets StrongNameRequired.
            this.strongNameSign = this.strongNameOptions == StrongNameOptions.Sign && Platform.Current.StrongNameApi.GetKeyInfo(this.strongNameKey).HasPrivateKey;
        }

        public ILWriterCompatibility Compatibility { get; private set;}
        public ModuleDeclaration Module
        {
            get { return this.module; }
        }

        public void Write()
        {
            // Reserve some memory to store the PE headers.
            // What's a sufficient size? 20 sections, so at least 20*40=1Ko. 2Ko is OK.
            // But we also need to store our own data structures!
            mainWriter.Reserve(8192);

            // Compute the number of sections:
            numberOfSections = 1; // .text section. Contains everything + managed resource + IL ASM code of stubs.
            // Win32 resources get their own section only when the module has any.
            if ( module.UnmanagedResources.Count > 0 )
                numberOfSections++; // .x32 Win32 resource section.

            // Only PE32 images get a relocation section.
            if ( module.ImageKind == PortableExecutableKind.PE32 )
                numberOfSections++; // .reloc section.

            // A data section is added when at least one data declaration targets the Data section
            // kind.
            hasDataSection = module.Data.Any(declaration => declaration.SectionKind == DataSectionKind.Data);
            if (hasDataSection)
                numberOfSections++;

            // The count must be final before this call, because the NT header and both
            // optional-header HeaderSize values are computed from numberOfSections.
            this.WriteDosHeader();
            this.WriteNtHeader();
            this.WriteOptionalHeader();
            this.WriteSectionHeaders();
            this.WriteTextSection();
            this.WriteDataSection();
            this.WriteResourcesSection();
            this.WriteRelocSection();
            this.WriteDebugDirectory();
            this.FinalizeOptionalHeaders();

            // FileMode.Create truncates any existing file, so the image is always written from
            // scratch.
            using (FileStream fileStream = new FileStream(this.ImageFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                this.mainWriter.WriteToStream(fileStream);
            }

            // Signing needs the complete file on disk, so it runs after the buffer is written; the
            // signature then overwrites the space reserved at strongNameOffset by
            // AllocStrongNameSignature.
            if (this.strongNameOptions == StrongNameOptions.Sign && this.strongNameKeyInfo.HasPrivateKey)
            {
                byte[] signature = Platform.Current.StrongNameApi.Sign(this.ImageFileName, this.strongNameKey, StrongNameFlags.Default);

                using (FileStream fileStream =
                    new FileStream(this.ImageFileName, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    fileStream.Seek(this.strongNameOffset, SeekOrigin.Begin);
                    fileStream.Write(signature, 0, signature.Length);
                }
            }


            // Nulling the field stops Dispose from disposing the module writer a second time.
            this.moduleWriter.Dispose();
            this.moduleWriter = null;
        }

        private unsafe void WriteDosHeader()
        {
            // Write the stub and get a pointer to the DOS header.
            DosHeader* dosHeader = DosHeader.WriteStub(this.mainWriter);
            // The NT header is written right after the DOS header, so its offset equals the DOS
            // header size.
            dosHeader->NewExeHeaderRva = (uint) NativeTypes.DosHeader.Size;
        }

        private unsafe void WriteNtHeader()
        {
            this.ntHeader = (NtHeader*) this.mainWriter.Move(sizeof (NtHeader));
            // Standard PE signature value that must open the NT header.
            this.ntHeader->Signature = 0x00004550;
            this.ntHeader->NumberOfSections = this.numberOfSections;
            this.ntHeader->Machine = this.module.ImageFileMachine;
            this.ntHeader->Timestamp = this.timeStamp;
            this.ntHeader->SymbolTablePointer = 0;
            this.ntHeader->NumberOfSymbols = 0;
            // A module without an entry point is marked as a DLL; otherwise it stays an executable
            // image only.
            this.ntHeader->Characteristics = ImageFileCharacteristics.Machine32Bit |
                                             ImageFileCharacteristics.Executable;

            if (module.EntryPoint == null)
                this.ntHeader->Characteristics |= ImageFileCharacteristics.Dll;
        }

        private unsafe void WriteOptionalHeader()
        {
            if (this.module.ImageKind == PortableExecutableKind.PE32)
            {
                // The recorded optional-header size includes the data directories, which
                // WriteOptionalHeader places directly after the optional header.
                this.ntHeader->OptionalHeaderSize = (ushort)(sizeof(OptionalHeader32) + sizeof(DataDirectories));

                this.optionalHeader32 = (OptionalHeader32*) this.mainWriter.Move(sizeof (OptionalHeader32));
                this.optionalHeader32->Magic = PortableExecutableKind.PE32;
                this.optionalHeader32->LinkerMajorVersion = 8; // Pretend we are linker v8
                this.optionalHeader32->LinkerMinorVersion = 0;
                this.optionalHeader32->BaseOfData = 0; // Set later
                this.optionalHeader32->ImageBase = (uint)this.module.ImageBase;
                this.optionalHeader32->SectionAlignment = ImageWriter.sectionAlignment;
                this.optionalHeader32->FileAlignment = this.module.FileAlignment;
                this.optionalHeader32->OsMajor = 4; // Pretend we are Windows NT 4.0
                this.optionalHeader32->OsMinor = 0;
                this.optionalHeader32->UserMajor = 0;
                this.optionalHeader32->UserMinor = 0;
                this.optionalHeader32->SubsysMajor = 4; // Pretend we are Windows NT 4.0
                this.optionalHeader32->SubsysMinor = 0;
                // Total header size rounded up to FileAlignment; for example a raw total of 600
                // bytes with FileAlignment 512 becomes 1024.
                this.optionalHeader32->HeaderSize = AlignUp((uint)(NativeTypes.DosHeader.Size + sizeof(NtHeader) + sizeof(OptionalHeader32) + sizeof(DataDirectories) +
                    this.numberOfSections * sizeof(SectionHeader)), this.module.FileAlignment);
                this.optionalHeader32->Checksum = 0; // Set later
                this.optionalHeader32->Subsystem = (ushort) this.module.Subsystem;
                this.optionalHeader32->DllFlags = 0x8540;
                this.optionalHeader32->StackReserveSize = (uint)this.module.StackReserve;
                this.optionalHeader32->StackCommitSize = 1024 * 4;
                this.optionalHeader32->HeapReserveSize = 1024 * 1024;
                this.optionalHeader32->HeapCommitSize = 1024 * 4;
                this.optionalHeader32->LoaderFlags = 0;
                this.optionalHeader32->NumberOfDataDirectories = 16;
            }
            else
            {
                this.ntHeader->OptionalHeaderSize = (ushort) (sizeof (OptionalHeader64) + sizeof (DataDirectories));

                this.optionalHeader64 = (OptionalHeader64*)this.mainWriter.Move(sizeof(OptionalHeader64));
                this.optionalHeader64->Magic = PortableExecutableKind.PE32Plus;
                this.optionalHeader64->LinkedMajorVersion = 8; // Pretend we are linker v8
                this.optionalHeader64->LinkerMinorVersion = 0;
                this.optionalHeader64->ImageBase = (ulong)this.module.ImageBase;
                this.optionalHeader64->SectionAlignment = ImageWriter.sectionAlignment;
                this.optionalHeader64->FileAlignment = this.module.FileAlignment;
                this.optionalHeader64->OsMajor = 4; // Pretend we are Windows NT 4.0
                this.optionalHeader64->OsMinor = 0;
                this.optionalHeader64->UserMajor = 0;
                this.optionalHeader64->UserMinor = 0;
                this.optionalHeader64->SubsysMajor = 4; // Pretend we are Windows NT 4.0
                this.optionalHeader64->SubsysMinor = 0;
                this.optionalHeader64->HeaderSize = AlignUp((uint)(NativeTypes.DosHeader.Size + sizeof(NtHeader) + sizeof(OptionalHeader64) + sizeof(DataDirectories) +
                                                                  this.numberOfSections * sizeof(SectionHeader)), this.module.FileAlignment);
                this.optionalHeader64->Checksum = 0; // Set later
                this.optionalHeader64->Subsystem = (ushort)this.module.Subsystem;
                this.optionalHeader64->DllFlags = 0x8540;
                this.optionalHeader64->StackReserveSize = (uint)this.module.StackReserve;
                this.optionalHeader64->StackCommitSize = 1024 * 4;
                this.optionalHeader64->HeapReserveSize = 1024 * 1024;
                this.optionalHeader64->HeapCommitSize = 1024 * 4;
                this.optionalHeader64->LoaderFlags = 0;
                this.optionalHeader64->NumberOfDataDirectories = 16;
            }

            // Write the data directory header (we need continous space for headers).
            this.dataDirectories = (DataDirectories*) this.mainWriter.Move(sizeof (DataDirectories));
        }

        /// <summary>
        /// Starts a section at the next FileAlignment boundary and gives it a virtual address
        /// rounded up to sectionAlignment. Example with FileAlignment 512: offset 0x400 and diff 0
        /// give address AlignUp(0x400, 8192) = 0x2000 and a new diff of 0x1C00; a later section at
        /// offset 0x1200 gets AlignUp(0x2E00, 8192) = 0x4000.
        /// </summary>
        private unsafe void SetSectionStart(SectionHeader* sectionHeader)
        {
            this.mainWriter.Align(this.module.FileAlignment);
            sectionHeader->PointerToRawData = (uint) this.mainWriter.Offset;
            sectionHeader->VirtualAddress = AlignUp((uint) (this.rvaOffsetDiff + this.mainWriter.Offset), ImageWriter.sectionAlignment);
            this.rvaOffsetDiff = sectionHeader->VirtualAddress - (uint) this.mainWriter.Offset;
        }

        /// <summary>
        /// Closes a section by padding it and recording raw and virtual sizes. With align false,
        /// padding uses the writer's default alignment and the virtual size equals the raw size
        /// instead of being rounded to sectionAlignment.
        /// </summary>
        private unsafe void SetSectionEnd(SectionHeader* sectionHeader, bool align = true)
        {
            if (align)
                this.mainWriter.Align(this.module.FileAlignment);
            else
                this.mainWriter.Align();

            sectionHeader->SizeOfRawData = (uint) (this.mainWriter.Offset - (int) sectionHeader->PointerToRawData);
            
            if (align)
                sectionHeader->VirtualSize = AlignUp( sectionHeader->SizeOfRawData, ImageWriter.sectionAlignment );
            else
                sectionHeader->VirtualSize = sectionHeader->SizeOfRawData;

            // An empty section is treated as an internal error, so every section written must
            // contain at least one byte.
            if (sectionHeader->SizeOfRawData == 0 || sectionHeader->VirtualSize == 0)
                throw new AssertionFailedException();
        }

        private unsafe uint GetCurrentRVA( SectionHeader* sectionHeader )
        {
            return ImageWriter.GetRVA( sectionHeader, this.mainWriter.Offset );
        }

        /// <summary>
        /// Converts a file offset inside a section to an RVA: distance from the section's raw start
        /// plus its virtual address. Example: raw start 0x400, address 0x2000, offset 0x450 gives
        /// 0x2050.
        /// </summary>
        private static unsafe uint GetRVA( SectionHeader* sectionHeader, long offset  )
        {
            return (uint) (offset - sectionHeader->PointerToRawData) + sectionHeader->VirtualAddress;
        }

        /// <summary>
        /// Reserves space for the strong-name signature in the text section and records it in the
        /// CLI header; corHeader and textSectionHeader must already be set. The space is only
        /// filled by Write, and only when the key has a private part.
        /// </summary>
        private unsafe void AllocStrongNameSignature()
        {
            if ((this.strongNameOptions == StrongNameOptions.None))
                return;

            this.strongNameKeyInfo = Platform.Current.StrongNameApi.GetKeyInfo(this.strongNameKey);
            
            // Four extra bytes cover the padding that the following Align may add.
            this.mainWriter.Reserve(this.strongNameKeyInfo.SignatureSize + //
                                    4); // aligning

            this.mainWriter.Align();
            this.strongNameOffset = this.mainWriter.Offset;
            this.corHeader->StrongNameSignature =
                new DataDirectory(
                    this.GetCurrentRVA(this.textSectionHeader),
                    (uint) this.strongNameKeyInfo.SignatureSize);

            this.mainWriter.Move(this.strongNameKeyInfo.SignatureSize);
        }

        private unsafe void WriteCorMetadata()
        {
            // Reserves room for both metadata root parts, up to five stream headers and 256 bytes
            // for the version string and stream names.
            this.mainWriter.Reserve(sizeof(CorMetadataRoot1) + sizeof(CorMetadataRoot2) + 5 * sizeof(CorStreamHeader) + 256);

            // Write the CLI metadata header.
            this.mainWriter.Align();
            // Every stream offset written below is relative to this start of the metadata root.
            uint metadataOffset = (uint)this.mainWriter.Offset;
            CorMetadataRoot1* cliMetadataRoot1 = (CorMetadataRoot1*)this.mainWriter.Move(sizeof(CorMetadataRoot1));
            // Standard signature that opens a CLI metadata root.
            cliMetadataRoot1->Signature = 0x424A5342;
            cliMetadataRoot1->MajorVersion = (ushort)this.module.MetadataMinorVersion;
            cliMetadataRoot1->MinorVersion = (ushort)this.module.MetadataMinorVersion;
            byte[] versionStringBytes = Encoding.UTF8.GetBytes(this.module.MetadataVersionString);
            // VersionStringLength must be a multiple of 4 and contain the bytes and the trailing 00.
            cliMetadataRoot1->VersionStringLength = AlignUp((uint) versionStringBytes.Length, 4);
            this.mainWriter.WriteBytes(versionStringBytes);
            this.mainWriter.Align();
            // A heap stream is emitted only when its writer holds data; the #~ table stream is
            // always present.
            int hasStrings = this.stringHeapWriter.Writer.Offset > 0 ? 1 : 0;
            int hasUserStrings = this.userStringHeapWriter.Writer.Offset > 0 ? 1 : 0;
            int hasBlob = this.blobHeapWriter.Writer.Offset > 0 ? 1 : 0;
            int hasGuid = this.guidHeapWriter.Writer.Offset > 0 ? 1 : 0;
            CorMetadataRoot2* cliMetadataRoot2 = (CorMetadataRoot2*)this.mainWriter.Move(sizeof(CorMetadataRoot2));
            // One table stream plus one per non-empty heap: all heaps filled gives 5, an empty
            // user-string heap gives 4.
            cliMetadataRoot2->StreamNumber =  // There are 5 different streams:
                (ushort) ( 1 + hasBlob + hasGuid + hasStrings + hasUserStrings );
            
            this.mainWriter.Align();
            // Stream headers are reserved before any stream data, and their Offset and Size fields
            // are filled once each stream has been written.
            CorStreamHeader* metadataLocation = (CorStreamHeader*)this.mainWriter.Move(sizeof(CorStreamHeader));
            this.mainWriter.WriteNullTerminatedString("#~", Encoding.UTF8);

            CorStreamHeader* stringLocation;
            if (hasStrings != 0)
            {
                this.mainWriter.Align();
                stringLocation = (CorStreamHeader*) this.mainWriter.Move(sizeof (CorStreamHeader));
                this.mainWriter.WriteNullTerminatedString("#Strings", Encoding.UTF8);
            }
            else
            {
                stringLocation = null;
            }

            CorStreamHeader* userStringLocation;
            if (hasUserStrings != 0)
            {
                this.mainWriter.Align();
                userStringLocation = (CorStreamHeader*) this.mainWriter.Move(sizeof (CorStreamHeader));
                this.mainWriter.WriteNullTerminatedString("#US", Encoding.UTF8);
            }
            else
            {
                userStringLocation = null;
            }

            CorStreamHeader* guidLocation;
            if (hasGuid == 1)
            {
                this.mainWriter.Align();
                guidLocation = (CorStreamHeader*)this.mainWriter.Move(sizeof(CorStreamHeader));
                this.mainWriter.WriteNullTerminatedString("#GUID", Encoding.UTF8);
            }
            else
            {
                guidLocation = null;
            }

            CorStreamHeader* blobLocation;
            if (hasBlob != 0)
            {
                this.mainWriter.Align();
                blobLocation = (CorStreamHeader*)this.mainWriter.Move(sizeof(CorStreamHeader));
                this.mainWriter.WriteNullTerminatedString("#Blob", Encoding.UTF8);
            }
            else
                blobLocation = null;

            this.mainWriter.Align();
            int metadataStart = this.mainWriter.Offset;
            // Table stream offset, relative to the metadata root like every other stream offset.
            metadataLocation->Offset = (uint)metadataStart - metadataOffset;
            // The metadata heap doesn't support alignment, that's why we don't write directly to it.
            this.moduleWriter.WriteMetadata(this.mainWriter, this.GetHeapSizes());
            // Size of the table stream is whatever WriteMetadata appended to the main buffer.
            metadataLocation->Size = (uint)(this.mainWriter.Offset - metadataStart);

            // Heap data is written in the order strings, user strings, blob, GUID, which differs
            // from the header order; this is valid because each header stores its own offset.
            if (hasStrings != 0)
            {
                this.mainWriter.Align();
                stringLocation->Offset = (uint)this.mainWriter.Offset - metadataOffset;
                stringLocation->Size = (uint)this.stringHeapWriter.Writer.Offset;
                // Include appends the heap writer's contents to the main buffer at the aligned
                // position just recorded.
                this.mainWriter.Include(this.stringHeapWriter.Writer);
            }

            if (hasUserStrings != 0)
            {
                this.mainWriter.Align();
                userStringLocation->Offset = (uint)this.mainWriter.Offset - metadataOffset;
                userStringLocation->Size = (uint)this.userStringHeapWriter.Writer.Offset;
                this.mainWriter.Include(this.userStringHeapWriter.Writer);
            }

            if (hasBlob != 0)
            {
                this.mainWriter.Align();
                blobLocation->Offset = (uint)this.mainWriter.Offset - metadataOffset;
                blobLocation->Size = (uint)this.blobHeapWriter.Writer.Offset;
                this.mainWriter.Include(this.blobHeapWriter.Writer);
            }

            if (hasGuid != 0)
            {
                this.mainWriter.Align();
                guidLocation->Offset = (uint)this.mainWriter.Offset - metadataOffset;
                guidLocation->Size = (uint)this.guidHeapWriter.Writer.Offset;
                this.mainWriter.Include(this.guidHeapWriter.Writer);
            }

            // Fill the module header.
            this.corHeader->Metadata =
                new DataDirectory(GetRVA(this.textSectionHeader, metadataOffset),
                                  (uint) (this.mainWriter.Offset - metadataOffset));

            // Fill the module header.
            if (this.module.EntryPoint != null)
                this.corHeader->EntryPointToken = this.moduleWriter.GetMappedDeclarationToken(this.module.EntryPoint).Value;
        }

        /// <summary>
        /// Chooses the index width for each heap referenced from the tables: a heap larger than
        /// 65535 bytes needs four-byte indexes. Example: a 70,000-byte blob heap sets the Blob flag
        /// while small string and GUID heaps stay at two bytes.
        /// </summary>
        private HeapSizes GetHeapSizes()
        {
            if ((this.Compatibility & ILWriterCompatibility.DisableOptimizations) != 0)
                return HeapSizes.AllLarge;
            else
            {
                HeapSizes heapSizes = HeapSizes.None;
                if (this.blobHeapWriter.Writer.Offset > ushort.MaxValue)
                    heapSizes |= HeapSizes.Blob;
                if (this.guidHeapWriter.Writer.Offset > ushort.MaxValue)
                    heapSizes |= HeapSizes.Guid;
                if (this.stringHeapWriter.Writer.Offset > ushort.MaxValue)
                    heapSizes |= HeapSizes.Strings;

                return heapSizes;
            }
        }

        private unsafe void WriteCorHeader()
        {
            // The module's flags are kept except StrongNameRequired, which is set again only when
            // signing is planned, and ILOnly is always forced on.
            ImageAttributes flags = this.module.ImageAttributes;
            flags &= ~ImageAttributes.StrongNameRequired; // Clear some flags.
            flags |= ImageAttributes.ILOnly;

            if (this.strongNameSign)
                flags |= ImageAttributes.StrongNameRequired;

            // Write the CLI metadata root.
            int position = this.mainWriter.Offset;
            // The header is filled through the pointer kept in corHeader; AllocStrongNameSignature
            // and WriteCorMetadata write into it later.
            this.corHeader =( CorHeader*)this.mainWriter.Move(sizeof (CorHeader));
            this.corHeader->Cb = (uint)sizeof(CorHeader);
            this.corHeader->MajorRuntimeVersion = (ushort)this.module.RuntimeMajorVersion;
            this.corHeader->MinorRuntimeVersion = (ushort)this.module.RuntimeMinorVersion;
            this.corHeader->Flags = (uint)flags;

            // Save data to the data directory.
            this.dataDirectories->CliHeaderTable = new DataDirectory(GetRVA(textSectionHeader, position), (uint)sizeof(CorHeader));
        }

        /// <summary>
        /// Reserves the import address table, two entries of the image's pointer width, and records
        /// it in its data directory. The pointer kept in thunkTable is used afterwards by
        /// WriteImportTables to set the entry and by WriteEntryPoint to compute its absolute
        /// address, so this must run before both.
        /// </summary>
        private unsafe void WriteThunkTable()
        {
            uint rva;
            uint size;

            rva = this.GetCurrentRVA(this.textSectionHeader);

            if (module.ImageKind == PortableExecutableKind.PE32)
                size = (uint)(2 * sizeof (ImportLookup32));
            else
                size = (uint)(2 * sizeof (ImportLookup64));

            thunkTable = this.mainWriter.Move((int)size);
            this.dataDirectories->ImportAddressTable = new DataDirectory(rva, size);
        }

        private unsafe void WriteImportTables()
        {
            mainWriter.Reserve(1024);

            // Move to the 4-byte aligned position because of the size of ImportLookup table.
            this.mainWriter.Align();
            int start = this.mainWriter.Offset;
            uint importTablesRva = this.GetCurrentRVA(this.textSectionHeader);

            // Two import directories are reserved: the first describes the single import and the
            // second stays as the terminating entry.
            this.importDirectory = (ImportDirectory*) this.mainWriter.Move(sizeof (ImportDirectory));
            this.mainWriter.Move(sizeof (ImportDirectory)); // The second directory is empty.

            // The lookup table has two entries of the image's pointer width, like the address
            // table reserved by WriteThunkTable.
            uint importLookupTableRva = this.GetCurrentRVA(this.textSectionHeader);
            void* taleTable;
            if (this.module.ImageKind == PortableExecutableKind.PE32)
                taleTable = this.mainWriter.Move(2*sizeof (ImportLookup32));
            else
                taleTable = this.mainWriter.Move(2*sizeof (ImportLookup64));

            this.mainWriter.Align();
            this.importDirectory->NameRVA = this.GetCurrentRVA(this.textSectionHeader);
            this.mainWriter.WriteNullTerminatedString("mscoree.dll"); // We need only to initialize mscoree.dll discrectory.
            this.mainWriter.Align(16); // indicates the unused portion of the file.
            // Hint/name entry: a two-byte hint followed by the null-terminated entry name, whose
            // RVA both tables point to.
            uint hintNameRva = this.GetCurrentRVA(this.textSectionHeader);
            this.mainWriter.WriteInt16(0); // the hint.

            // Actually it's not necessary to write the name of the entrypoint, but it's good practice
            // to let it here for diagnostic tools in user mode.
            this.mainWriter.WriteNullTerminatedString(this.module.EntryPoint == null ? "_CorDllMain" : "_CorExeMain");
            this.mainWriter.Align(16); // indicates the unused portion of the file.



            // The address table RVA comes from the data directory written by WriteThunkTable, so
            // that call must come first.
            this.importDirectory->ImportLookupTableRVA = importLookupTableRva;
            this.importDirectory->ImportAddressTableRVA = this.dataDirectories->ImportAddressTable.Rva;

            // Both the address table and the lookup table point to the same hint/name entry, using
            // the entry width that matches the image kind.
            if (this.module.ImageKind == PortableExecutableKind.PE32)
            {
                ImportLookup32.SetName((ImportLookup32*) this.thunkTable, hintNameRva);
                ImportLookup32.SetName((ImportLookup32*) taleTable, hintNameRva);
            }
            else
            {
                ImportLookup64.SetName((ImportLookup64*) this.thunkTable, hintNameRva);
                ImportLookup64.SetName((ImportLookup64*) taleTable, hintNameRva);
            }

            // The import directory covers everything from the first import directory to the
            // padding after the entry name.
            this.dataDirectories->ImportTable = new DataDirectory(importTablesRva, (uint) (this.mainWriter.Offset - start));
        }

        /// <summary>
        /// Writes the native entry stub, an indirect jump through the import address table entry,
        /// and stores its RVA as the image entry point.
        /// </summary>
        private unsafe void WriteEntryPoint()
        {
            uint entryPointRva = this.GetCurrentRVA(this.textSectionHeader);

            // Fill the pointer to the entry point.
            if (this.module.ImageKind == PortableExecutableKind.PE32)
                this.optionalHeader32->EntryPointRva = entryPointRva;
            else
                this.optionalHeader64->EntryPointRva = entryPointRva;

            // x64 IL ASM routine is exactly 12 bytes long.
            // x86 IL ASM routine is exactly 8 bytes long.
            // So we use the general 12-byte frame. It will be truncated for x86.

            this.mainWriter.WriteUInt16(0x25ff); // jmp [_ExeRuntimeMain] ACK! Hard-coded!
            // The jump operand is an absolute address: ImageBase plus the RVA of the thunk table
            // entry. Example: ImageBase 0x400000 with the entry at RVA 0x2000 gives 0x402000.
            ulong importThunkAddress =
                this.module.ImageBase + GetRVA(this.textSectionHeader, this.mainWriter.PointerToOffset(this.thunkTable));

            // Fixup the _CorDllMain or _CorExeMain
            this.fixupOffset = this.mainWriter.Offset;

            // A PE32 image stores a four-byte address, while the other image kinds get eight
            // bytes.
            if (this.module.ImageKind == PortableExecutableKind.PE32)
                this.mainWriter.WriteUInt32((uint)importThunkAddress);
            else
                this.mainWriter.WriteUInt64(importThunkAddress);
        }


        /// <summary>
        /// Reserves a debug directory plus the symbol writer's debug data directly after it;
        /// nothing is reserved when there is no symbol writer or it reports zero bytes. The offset
        /// kept here is used later by WriteDebugDirectory.
        /// </summary>
        private unsafe void AllocDebugDirectory()
        {
            if (this.moduleWriter.SymbolWriter == null)
                return;

            debugDirectorySize = this.moduleWriter.SymbolWriter.GetDebugInfoDataSize();

            if (debugDirectorySize == 0)
                return;

            this.debugDirectoryOffset = this.mainWriter.Offset;
            this.debugDirectory = (DebugDirectory*)this.mainWriter.Move(debugDirectorySize + sizeof(DebugDirectory));

        }

        /// <summary>
        /// Lets the symbol writer fill the reserved debug directory and the data after it, then
        /// fixes its file offset, RVA and timestamp and records it in the data directories. The
        /// symbol writer is closed at the end.
        /// </summary>
        private unsafe void WriteDebugDirectory()
        {
            if (this.moduleWriter.SymbolWriter == null)
                return;

            uint writtenDataSize;
      
            this.moduleWriter.SymbolWriter.GetDebugInfo( this.debugDirectory,(uint) debugDirectorySize, out writtenDataSize,
                (byte*) (debugDirectory + 1) );
            // The symbol writer must not produce more data than it announced when the space was
            // reserved.
            if (writtenDataSize > debugDirectorySize) 
                throw new AssertionFailedException("Not enough space reserved for the Debug Directory.");
           
            // Raw data starts just after the DebugDirectory structure, both as a file offset and
            // as an RVA.
            debugDirectory->PointerToRawData = (uint)(this.debugDirectoryOffset + sizeof (DebugDirectory));
            debugDirectory->AddressOfRawData = GetRVA(this.textSectionHeader, this.debugDirectoryOffset + sizeof (DebugDirectory));
            debugDirectory->TimeDateStamp = timeStamp;

            this.mainWriter.Move((int)writtenDataSize);
            this.dataDirectories->DebugTable = new DataDirectory(GetRVA(this.textSectionHeader, this.debugDirectoryOffset),
                    (uint)(writtenDataSize + sizeof(DebugDirectory)));

            this.moduleWriter.SymbolWriter.Close();
        }

        public string ImageFileName { get; private set; }

        /// <summary>
        /// Rounds value up to the next multiple: AlignUp(1000, 512) gives 1024, and AlignUp(1024,
        /// 512) stays 1024.
        /// </summary>
        private static uint AlignUp(uint value, uint multiple)
        {
            uint remainder = value%multiple;
            if (remainder == 0)
                return value;

            return value + multiple - remainder;
        }


        /// <summary>
        /// Gets an identifier of a given string.
        /// </summary>
        public uint GetStringToken(string s)
        {
            return this.stringHeapWriter.GetString(s);
        }

        public uint GetGuidToken(Guid guid)
        {
            return this.guidHeapWriter.GetGuid(guid);
        }

        /// <summary>
        /// Gets an identifier of a metadata blob composed of a single byte array.
        /// </summary>
        public uint WriteBlob(byte[] array)
        {
            // A null array maps to blob index 0 without adding anything to the heap.
            if (array == null)
                return 0; // This is the token of the empty blob.
            return this.blobHeapWriter.WriteArray(array);
        }

        public uint WriteBlob(int maxSize, int reserveSize, Action<BufferWriter> writeAction)
        {
            return this.blobHeapWriter.Write(maxSize, reserveSize, writeAction);
        }

        /// <summary>
        /// Gets an identifier of a given user string.
        /// </summary>
        public uint GetUserStringToken(LiteralString operand)
        {
            return this.userStringHeapWriter.GetUserString(operand);
        }

        /// <summary>
        /// Writes a managed ressource and returns its identifier.
        /// </summary>
        /// <param name="writeAction">Writes the ressource to a given BufferWriter.</param>
        public unsafe uint WriteManagedResource(Action<ManagedBufferWriter> writeAction)
        {
            // Each resource is stored as a four-byte length followed by its bytes; the return
            // value is the offset of the length field within the resource buffer.
            uint rva = (uint)this.managedResourceWriter.Offset;
            uint* lengthField = (uint*)this.managedResourceWriter.Move(sizeof(uint));
            writeAction(this.managedResourceWriter);
            *lengthField = (uint)this.managedResourceWriter.Offset - rva - sizeof(uint);
            return rva;
        }

        public void Dispose()
        {
            this.mainWriter.Dispose();
            // The module writer may already be disposed and nulled by Write, hence the null check.
            if (moduleWriter != null)
            {
                this.moduleWriter.Dispose();
                this.moduleWriter = null;
            }
            this.userStringHeapWriter.Dispose();
            this.stringHeapWriter.Dispose();
            this.guidHeapWriter.Dispose();
            this.managedResourceWriter.Dispose();
        }
    }
}
