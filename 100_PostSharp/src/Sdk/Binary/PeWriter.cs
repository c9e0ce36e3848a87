/*
 * Builds a complete PE image of a module in memory and then writes it to disk or copies it into a
 * native buffer. Write first counts the sections and reserves the header area. It then writes the
 * DOS, NT, optional and section headers, keeping raw pointers into mainWriter so later steps can
 * patch fields once sizes and addresses are known. Next it lays out .text, holding the optional
 * import tables, the CLI header, method bodies, strong-name space, metadata, managed resources,
 * default data, the PE32 entry stub and the debug directory. Optional .rsrc, .data and .reloc
 * sections follow. Queued PDB fixups, header finalization and content finalization run after every
 * section is placed, and signing happens either in memory or on the written file, so the header
 * writers must run before the section writers and the finalizers last.
 */
using PostSharp.Platform;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Binary;

internal sealed partial class PeWriter : IDisposable
{
    /// <summary>
    /// Static service shared by every instance; it supplies key info and signs either the in-memory
    /// content or the written file.
    /// </summary>
    private static readonly IStrongNameService strongNameService = SystemServiceLocator.GetService<IStrongNameService>(true);
    /// <summary>
    /// Filled by WriteDebugTable through the debug writer's callback and run by Write only after
    /// the debug file is written and the optional headers are finalized.
    /// </summary>
    private readonly List<Action> pdbFixupActions = new List<Action>();
    /// <summary>
    /// Holds the whole image; every header and section pointer field below points into this
    /// writer's buffer.
    /// </summary>
    private readonly SegmentedBufferWriter mainWriter = new SegmentedBufferWriter();
    /// <summary>
    /// Collects managed resources, each with a 4-byte length prefix, separately from the image so
    /// they can be spliced into .text after the metadata.
    /// </summary>
    private readonly SegmentedBufferWriter segmentedResourceWriter = new SegmentedBufferWriter();
    private unsafe NtHeader* ntHeader;
    /// <summary>
    /// Computed at the start of Write; it sizes the header reservation, is stored in the NT header
    /// and feeds the HeaderSize calculation.
    /// </summary>
    private ushort numberOfSections;
    /// <summary>
    /// Exactly one of the two optional-header pointers is set by WriteOptionalHeader; code
    /// throughout tests optionalHeader32 != null to mean a PE32 image.
    /// </summary>
    private unsafe OptionalHeader32* optionalHeader32;
    private unsafe OptionalHeader64* optionalHeader64;
    private unsafe DataDirectories* dataDirectories;
    /// <summary>
    /// Seconds since the Unix epoch at construction, truncated to uint; WriteNtHeader writes 0
    /// instead when Options.Deterministic is set.
    /// </summary>
    public uint TimeStamp { get; } = (uint)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
    private unsafe SectionHeader* textSectionHeader;
    private unsafe SectionHeader* resourceSectionHeader;
    private unsafe SectionHeader* relocationSectionHeader;
    private unsafe SectionHeader* dataSectionHeader;
    private unsafe void* importAddressTable;
    private unsafe CorHeader* corHeader;
    private unsafe ImportDirectory* importDirectory;
    /// <summary>
    /// RVA minus file offset for the section being written, carried from one SetSectionStart call
    /// to the next so each section's virtual address stays at or above its file position.
    /// </summary>
    private uint rvaOffsetDiff;
    /// <summary>
    /// RVA of the absolute address operand inside the PE32 entry stub; WriteRelocSection builds its
    /// only relocation entry from it, so .text must be written first.
    /// </summary>
    private uint entryPointFixupRva;
    private readonly ModuleWriter moduleWriter;
    /// <summary>
    /// True only when not MetadataOnly and at least one data declaration has kind Data; it decides
    /// whether a .data header and section exist.
    /// </summary>
    private bool hasDataSection;
    /// <summary>
    /// Holds the resource, data and relocation headers in that order, with null for absent ones;
    /// FinalizeOptionalHeaders sums their raw sizes.
    /// </summary>
    private PeWriter.SectionHeaderPointer[] dataSections;
    /// <summary>
    /// Every section header in file order, with null gaps; the last non-null entry defines the end
    /// of the image.
    /// </summary>
    private PeWriter.SectionHeaderPointer[] allSections;
    private readonly StrongNameKey strongNameKey;
    private readonly StrongNameOptions strongNameOptions;
    /// <summary>
    /// Decides whether the COR header advertises StrongNameRequired; this is separate from whether
    /// signing actually happens in Write or WriteToDisk.
    /// </summary>
    private readonly bool strongNameSign;
    /// <summary>
    /// Set only in deterministic mode, from the GUID returned by ModuleWriter.Prepare.
    /// </summary>
    private ManagedBufferSegment mvidSegment;
    /// <summary>
    /// File offset just past the last section header, before .text's alignment padding;
    /// GetStrongNameContent hashes exactly this many header bytes.
    /// </summary>
    private int peHeadersSize;
    /// <summary>
    /// The reserved signature bytes inside .text; in-memory signing writes into it and
    /// GetStrongNameContent leaves it out of the hashed data.
    /// </summary>
    private ManagedBufferSegment strongNameData;
    /// <summary>
    /// File offset of the signature space, passed to SignFile when the image is signed after being
    /// written.
    /// </summary>
    private int strongNameOffset;
    private StrongNameKeyInfo strongNameKeyInfo;
    /// <summary>
    /// File offset at which the debug directory entries start in .text.
    /// </summary>
    private int debugTableOffset;
    public MetadataWriter MetadataWriter { get; }
    private unsafe DebugDirectory* debugDirectory;
    public ModuleDeclaration Module { get; }

    public PeWriterOptions Options { get; }

    /// <summary>
    /// Captures the module and options, creates the metadata and module writers, and decides
    /// strong-name flagging: Force set anywhere in the options always flags it, while options equal
    /// to exactly Sign flag it only when the key has a private key.
    /// </summary>
    public PeWriter(
        ModuleDeclaration module,
        PeWriterOptions options,
        StrongNameOptions strongNameOptions,
        StrongNameKey strongNameKey )
    {
        this.Module = module;
        this.Options = options;
        this.MetadataWriter = new MetadataWriter(options.OptimizeForSize);

            this.strongNameKey = strongNameKey;
            this.strongNameOptions = strongNameOptions;

            this.moduleWriter = new ModuleWriter(this);
            this.strongNameSign = (this.strongNameOptions & StrongNameOptions.Force) != 0 ||
                                  (this.strongNameOptions == StrongNameOptions.Sign && strongNameService.GetKeyInfo( this.strongNameKey ).HasPrivateKey);
        }

        /// <summary>
        /// Runs the whole layout once: section count, headers, sections in file order, debug file,
        /// finalization and optional in-memory signing; signed reports whether the content was
        /// already signed here.
        /// </summary>
        private unsafe void Write(out bool signed)
        {
            // Count the number of sections.
            this.numberOfSections = 1; // .text
            // This condition must match the one in WriteSectionHeaders so the counted sections
            // equal the headers actually written.
            if (!this.Options.MetadataOnly && this.Module.UnmanagedResources.Count > 0)
            {
                this.numberOfSections++; // .rsrc
            }

            // PE32 images get a .reloc section; WriteSectionHeaders tests optionalHeader32
            // instead, which is equivalent because WriteOptionalHeader picks the PE32 layout on
            // the same Kind.
            if (this.Module.ImageProperties.Kind == PeKind.Pe32)
            {
                this.numberOfSections++; // .reloc
            }

            if (!this.Options.MetadataOnly)
            {
                // Data declarations of kind Data go to their own writable section; declarations of
                // kind Default stay in .text.
                this.hasDataSection = this.Module.Data.Any(declaration => declaration.SectionKind == DataSectionKind.Data);

                if (this.hasDataSection)
                {
                    this.numberOfSections++;
                }
            }

            // Allocate headers + reserve space for sections.
            this.mainWriter.Reserve(
                sizeof(DosHeader) + sizeof(NtHeader) + sizeof(OptionalHeader64) +
                this.numberOfSections * sizeof(SectionHeader) );

            // Header order is fixed: WriteSectionHeaders relies on optionalHeader32 set by
            // WriteOptionalHeader, and later steps rely on every pointer captured here.
            using (CoreBenchmark.PeWriter?.Measure( "WriteHeaders" ))
            {
                this.WriteDosHeader();
                this.WriteNtHeader();
                this.WriteOptionalHeader();
                this.WriteSectionHeaders();
            }

            // Recorded before any section alignment, so the hashed header range excludes the
            // padding before .text.
            this.peHeadersSize = this.mainWriter.Offset;

            // Sections are emitted in the same order as allSections; .reloc comes last because it
            // needs entryPointFixupRva from .text and FinalizeOptionalHeaders takes the last
            // present section as the image end.
            this.WriteTextSection();
            this.WriteResourcesSection();
            this.WriteDataSection();
            this.WriteRelocSection();

            // DebugWriter is null when no symbol writer exists, and the debug-file step is then
            // skipped.
            this.moduleWriter.DebugWriter?.WriteToFile();
            this.FinalizeOptionalHeaders();

            // Each action patches data recorded during WriteDebugTable and runs only after the
            // debug file has been written.
            foreach (Action action in this.pdbFixupActions)
            {
                action();
            }

            this.FinalizeContent();

            // In-memory signing needs options equal to Sign, a private key, service support for
            // content signing and a key without a container name; strongNameKeyInfo is populated
            // here because AllocStrongNameSignature ran for non-None options.
            if (this.strongNameOptions == StrongNameOptions.Sign && this.strongNameKeyInfo.HasPrivateKey &&
                strongNameService.SupportsSignContent && this.strongNameKey.ContainerName == null)
            {
                strongNameService.SignContent( this.GetStrongNameContent(), this.strongNameData, this.strongNameKey );
                signed = true;
            }
            else
            {
                // Not signed here; WriteToDisk may still sign the written file instead.
                signed = false;
            }
        }

        /// <summary>
        /// Creates the PDB writer next to the target (same name, .pdb extension) and returns false
        /// without writing anything if that fails; otherwise it lays out the image, writes it and
        /// may sign the file.
        /// </summary>
        public bool WriteToDisk( string fileName )
        {
            string pdbFileName = Path.ChangeExtension(fileName, "pdb");

            // The symbol writer is created before Write runs, under the retry helper with write
            // access.
            if (!RetryFileOperation.Run(
                    pdbFileName,
                    () => this.moduleWriter.CreateSymbolWriter( pdbFileName ),
                    FileAccess.Write ))
            {
                return false;
            }

            this.Write(out var signed);

            using (CoreBenchmark.PeWriter?.Measure( "WriteAssemblyToDisk" ))
            {
                RetryFileOperation.Run(
                    fileName,
                    () =>
                    {
                        using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            this.mainWriter.WriteToStream(fileStream);
                        }

                        // File signing is the fallback when Write did not sign in memory; it uses
                        // strongNameOffset, the space reserved in .text.
                        if (!signed && this.strongNameOptions == StrongNameOptions.Sign &&
                            this.strongNameKeyInfo.HasPrivateKey && strongNameService.SupportsSignFile)
                        {
                            strongNameService.SignFile(fileName, this.strongNameOffset, this.strongNameKey);
                        }
                    },
                    FileAccess.Write );
            }

            return true;
        }

        /// <summary>
        /// Lays out the image without creating a PDB writer, optionally writes a copy to
        /// debugShadowFile, and returns a native buffer with the full image; the signed flag from
        /// Write is discarded and no file signing occurs.
        /// </summary>
        public unsafe LocalAllocFileImage WriteToLocalAllocFileImage( string? debugShadowFile = null )
        {
            // Write stuff.
            this.Write( out var _ );

            // Copy to disk if requested.
            if ( debugShadowFile != null )
            {
                RetryFileOperation.Run( debugShadowFile, () =>
                {
                    using ( FileStream fileStream = new(debugShadowFile, FileMode.Create, FileAccess.Write, FileShare.None) )
                    {
                        this.mainWriter.WriteToStream( fileStream );
                    }
                },
                FileAccess.Write );
            }

            // Copy to memory.
            var length = this.mainWriter.Offset;
            // The buffer is sized to mainWriter.Offset, the total number of image bytes written.
            LocalAllocFileImage memoryCopy = new LocalAllocFileImage( length );
            this.mainWriter.CopyTo((byte*) memoryCopy.BaseAddress );
            
            return memoryCopy;
        }

        /// <summary>
        /// Computes ImageSize and InitializedDataSize after all sections are placed and sets
        /// BaseOfData for PE32. For example, a last section at virtual address 0x4000 with
        /// VirtualSize 0x234 and SectionAlignment 0x2000 gives ImageSize 0x4000 + 0x2000 = 0x6000.
        /// </summary>
        private unsafe void FinalizeOptionalHeaders()
        {
            // Set the code base and the data base.
            SectionHeader* firstDataSection = null;
            SectionHeader* lastSection = null;
            uint initializedDataSize = 0;

            foreach (PeWriter.SectionHeaderPointer header in this.dataSections)
            {
                SectionHeader* ptr = header;

                if (ptr != null)
                {
                    if (firstDataSection == null)
                    {
                        firstDataSection = ptr;
                    }

                    // Raw sizes include file-alignment padding, so the total is the sum of the
                    // padded sizes of .rsrc, .data and .reloc.
                    initializedDataSize += ptr->SizeOfRawData;
                }
            }

            foreach (PeWriter.SectionHeaderPointer allHeader in this.allSections)
            {
                SectionHeader* ptr = allHeader;

                if (ptr != null)
                {
                    lastSection = ptr;
                }
            }
            
            // .text is always present, so at least one header is found and lastSection is set
            // here.
            uint imageSize = lastSection->VirtualAddress + lastSection->VirtualSize.Align( this.Module.ImageProperties.SectionAlignment );
            if (this.optionalHeader32 != null)
            {
                this.optionalHeader32->ImageSize = imageSize;
                // For PE32 the .reloc section always exists, so a first data section is found;
                // BaseOfData otherwise keeps the 0 written earlier.
                if (firstDataSection != null)
                {
                    this.optionalHeader32->BaseOfData = firstDataSection->VirtualAddress;
                    this.optionalHeader32->InitializedDataSize = initializedDataSize;
                }
            }
            else
            {                
                // The 64-bit optional header has no BaseOfData field, so only the sizes are set.
                this.optionalHeader64->ImageSize = imageSize;
                this.optionalHeader64->InitializedDataSize = initializedDataSize;
            }
        }

        /// <summary>
        /// Writes the DOS stub and points it at DosHeader.Size, where the NT header is expected to
        /// follow in the writer.
        /// </summary>
        private unsafe void WriteDosHeader()
        {
            DosHeader* header = DosHeader.WriteStub(this.mainWriter);

            header->NewExeHeaderRva = (uint)DosHeader.Size;
        }

        private unsafe void WriteNtHeader()
        {
            // Move returns a pointer to the next bytes and advances the writer; the pointer is
            // kept so NumberOfSections and later fields can be read or patched.
            this.ntHeader = (NtHeader*) this.mainWriter.Move( sizeof(NtHeader) );
            this.ntHeader->Signature = 0x4550;
            this.ntHeader->NumberOfSections = this.numberOfSections;
            this.ntHeader->Machine = this.Module.ImageProperties.TargetMachine;
            // Deterministic builds write 0 so identical inputs produce identical headers.
            this.ntHeader->Timestamp = this.Options.Deterministic ? 0 : this.TimeStamp;
            this.ntHeader->SymbolTablePointer = 0;
            this.ntHeader->NumberOfSymbols = 0;
            this.ntHeader->Characteristics = ImageFileCharacteristics.IMAGE_FILE_EXECUTABLE_IMAGE;


            // 64-bit machines get the large-address-aware flag, 32-bit I386 and ARM the
            // 32-bit-machine flag; any other machine gets neither.
            switch (this.Module.ImageProperties.TargetMachine)
            {
                case ImageFileMachine.AMD64:
                case (ImageFileMachine) 0xAA64: // ARM64
                    this.ntHeader->Characteristics |= ImageFileCharacteristics.IMAGE_FILE_LARGE_ADDRESS_AWARE;
                    break;

                case ImageFileMachine.I386:
                case ImageFileMachine.ARM:
                    this.ntHeader->Characteristics |= ImageFileCharacteristics.IMAGE_FILE_32BIT_MACHINE;
                    break;
            }

            // A module without an entry point is marked as a DLL; WriteImportTables makes the same
            // choice between _CorDllMain and _CorExeMain.
            if ( this.Module.EntryPoint == null )
            {
                this.ntHeader->Characteristics |= ImageFileCharacteristics.IMAGE_FILE_DLL;
            }
        }

        /// <summary>
        /// Writes the PE32 or PE32+ optional header according to Kind, keeps its pointer for later
        /// patching, then reserves the data directories that follow it.
        /// </summary>
        private unsafe void WriteOptionalHeader()
        {
            if (this.Module.ImageProperties.Kind == PeKind.Pe32)
            {
                // The recorded size covers the optional header plus the data directories written
                // right after it.
                this.ntHeader->OptionalHeaderSize = (ushort)(sizeof(OptionalHeader32) + sizeof(DataDirectories));

                this.optionalHeader32 = (OptionalHeader32*) this.mainWriter.Move( sizeof(OptionalHeader32) );
                this.optionalHeader32->Magic = PeKind.Pe32;
                this.optionalHeader32->LinkerMajorVersion = this.Module.ImageProperties.LinkerMajorVersion;
                this.optionalHeader32->LinkerMinorVersion = this.Module.ImageProperties.LinkerMinorVersion;
                this.optionalHeader32->BaseOfData = 0;
                this.optionalHeader32->ImageBase = (uint) this.Module.ImageProperties.BaseAddress;
                this.optionalHeader32->SectionAlignment = this.Module.ImageProperties.SectionAlignment;
                this.optionalHeader32->FileAlignment = this.Module.ImageProperties.FileAlignment;
                this.optionalHeader32->OsMajor = this.Module.ImageProperties.OperatingSystemMajorVersion;
                this.optionalHeader32->OsMinor = this.Module.ImageProperties.OperatingSystemMinorVersion;
                this.optionalHeader32->UserMajor = this.Module.ImageProperties.ImageMajorVersion;
                this.optionalHeader32->UserMinor = this.Module.ImageProperties.ImageMinorVersion;
                this.optionalHeader32->SubsysMajor = this.Module.ImageProperties.SubsystemMajorVersion;
                this.optionalHeader32->SubsysMinor = this.Module.ImageProperties.SubsystemMinorVersion;
                // Sum of all header sizes rounded up to FileAlignment; for example 0x178 bytes
                // with alignment 0x200 gives 0x200.
                this.optionalHeader32->HeaderSize = ((uint) (DosHeader.Size + sizeof(NtHeader) + sizeof(OptionalHeader32) + this.numberOfSections * sizeof(SectionHeader))).Align( this.Module.ImageProperties.FileAlignment );
                this.optionalHeader32->Checksum = 0;

                this.optionalHeader32->Subsystem = (ushort)this.Module.ImageProperties.Subsystem;
                // Fixed base flag bits; three more bits are added below only when the
                // corresponding image property is set.
                this.optionalHeader32->DllFlags = ( 1 << 15 ) + ( 1 << 10 ) + ( 1 << 8 ) + ( 1 << 6 );
                if ( this.Module.ImageProperties.SupportsHighEntropyVirtualAddresses )
                {
                    this.optionalHeader32->DllFlags |= 1 << 5;
                }
                if ( this.Module.ImageProperties.RequiresAppContainer )
                {
                    this.optionalHeader32->DllFlags |= 1 << 12;
                }
                if ( this.Module.ImageProperties.SupportsControlFlowGuard )
                {
                    this.optionalHeader32->DllFlags |= 1 << 14;
                }
                // The 64-bit stack and heap sizes are narrowed to uint for the PE32 header.
                this.optionalHeader32->StackReserveSize = (uint) this.Module.ImageProperties.StackReserve;
                this.optionalHeader32->StackCommitSize = (uint) this.Module.ImageProperties.StackCommit;
                this.optionalHeader32->HeapReserveSize = (uint) this.Module.ImageProperties.HeapReserve;
                this.optionalHeader32->HeapCommitSize = (uint) this.Module.ImageProperties.HeapCommit;
                this.optionalHeader32->LoaderFlags = 0;
                this.optionalHeader32->NumberOfDataDirectories = 16;
            }
            else
            {
                this.ntHeader->OptionalHeaderSize = (ushort)(sizeof(OptionalHeader64) + sizeof(DataDirectories));

                this.optionalHeader64 = (OptionalHeader64*) this.mainWriter.Move( sizeof(OptionalHeader64) );
                this.optionalHeader64->Magic = PeKind.Pe32Plus;
                // The PE32+ header always records linker version 8.0 rather than copying the
                // module's linker version.
                this.optionalHeader64->LinkerMajorVersion = 8;
                this.optionalHeader64->LinkerMinorVersion = 0;
                this.optionalHeader64->ImageBase = this.Module.ImageProperties.BaseAddress;
                this.optionalHeader64->SectionAlignment = this.Module.ImageProperties.SectionAlignment;
                this.optionalHeader64->FileAlignment = this.Module.ImageProperties.FileAlignment;
                this.optionalHeader64->OsMajor = this.Module.ImageProperties.OperatingSystemMajorVersion;
                this.optionalHeader64->OsMinor = this.Module.ImageProperties.OperatingSystemMinorVersion;
                this.optionalHeader64->UserMajor = this.Module.ImageProperties.ImageMajorVersion;
                this.optionalHeader64->UserMinor = this.Module.ImageProperties.ImageMinorVersion;
                this.optionalHeader64->SubsysMajor = this.Module.ImageProperties.SubsystemMajorVersion;
                this.optionalHeader64->SubsysMinor = this.Module.ImageProperties.SubsystemMinorVersion;
                this.optionalHeader64->HeaderSize = ((uint) (DosHeader.Size + sizeof(NtHeader) + sizeof(OptionalHeader64) + this.numberOfSections * sizeof(SectionHeader))).Align( this.Module.ImageProperties.FileAlignment );
                this.optionalHeader64->Checksum = 0;

                this.optionalHeader64->Subsystem = (ushort)this.Module.ImageProperties.Subsystem;
                this.optionalHeader64->DllFlags = ( 1 << 15 ) + ( 1 << 10 ) + ( 1 << 8 ) + ( 1 << 6 );
                if ( this.Module.ImageProperties.SupportsHighEntropyVirtualAddresses )
                {
                    this.optionalHeader64->DllFlags |= 1 << 5;
                }
                if ( this.Module.ImageProperties.RequiresAppContainer )
                {
                    this.optionalHeader64->DllFlags |= 1 << 12;
                }
                if ( this.Module.ImageProperties.SupportsControlFlowGuard )
                {
                    this.optionalHeader64->DllFlags |= 1 << 14;
                }
                this.optionalHeader64->StackReserveSize = this.Module.ImageProperties.StackReserve;
                this.optionalHeader64->StackCommitSize = this.Module.ImageProperties.StackCommit;
                this.optionalHeader64->HeapReserveSize = this.Module.ImageProperties.HeapReserve;
                this.optionalHeader64->HeapCommitSize = this.Module.ImageProperties.HeapCommit;
                this.optionalHeader64->LoaderFlags = 0;
                this.optionalHeader64->NumberOfDataDirectories = 16;
            }

            // Fields in this block are filled later by the text, resource, relocation and debug
            // writers.
            this.dataDirectories = (DataDirectories*) this.mainWriter.Move( sizeof(DataDirectories) );
        }

        /// <summary>
        /// Writes section headers in the order .text, .rsrc, .data, .reloc, each only when its
        /// section exists; only names and flags are set here, while addresses and sizes come from
        /// SetSectionStart and SetSectionEnd.
        /// </summary>
        private unsafe void WriteSectionHeaders()
        {
            // .text section.
            this.textSectionHeader = (SectionHeader*) this.mainWriter.Move( sizeof(SectionHeader) );
            SectionHeader.SetName( this.textSectionHeader, ".text" );
            this.textSectionHeader->Flags = SectionFlags.IMAGE_SCN_CNT_CODE |
                                            SectionFlags.IMAGE_SCN_MEM_EXECUTE |
                                            SectionFlags.IMAGE_SCN_MEM_READ;

            // .rsrc section.
            if (!this.Options.MetadataOnly && this.Module.UnmanagedResources.Count > 0)
            {
                this.resourceSectionHeader = (SectionHeader*) this.mainWriter.Move( sizeof(SectionHeader) );
                SectionHeader.SetName( this.resourceSectionHeader, ".rsrc" );
                this.resourceSectionHeader->Flags = SectionFlags.IMAGE_SCN_CNT_INITIALIZED_DATA |
                                                    SectionFlags.IMAGE_SCN_MEM_READ;
            }
            else
            {
                // Null tells WriteResourcesSection to skip the section and leaves a gap in the
                // section arrays.
                this.resourceSectionHeader = null;
            }

            if (this.hasDataSection)
            {
                this.dataSectionHeader = (SectionHeader*) this.mainWriter.Move( sizeof(SectionHeader) );
                SectionHeader.SetName( this.dataSectionHeader, ".data" );
                this.dataSectionHeader->Flags = SectionFlags.IMAGE_SCN_CNT_INITIALIZED_DATA |
                                                SectionFlags.IMAGE_SCN_MEM_READ |
                                                SectionFlags.IMAGE_SCN_MEM_WRITE;
            }

            if (this.optionalHeader32 != null)
            {
                this.relocationSectionHeader = (SectionHeader*) this.mainWriter.Move( sizeof(SectionHeader) );
                SectionHeader.SetName( this.relocationSectionHeader, ".reloc" );
                this.relocationSectionHeader->Flags = SectionFlags.IMAGE_SCN_CNT_INITIALIZED_DATA |
                                                      SectionFlags.IMAGE_SCN_MEM_DISCARDABLE |
                                                      SectionFlags.IMAGE_SCN_MEM_READ;
            }

            // The first non-null entry here supplies BaseOfData in FinalizeOptionalHeaders.
            this.dataSections = new PeWriter.SectionHeaderPointer[]
            {
                this.resourceSectionHeader,
                this.dataSectionHeader,
                this.relocationSectionHeader
            };

            // The order must match the order in which Write emits the sections.
            this.allSections = new PeWriter.SectionHeaderPointer[]
            {
                this.textSectionHeader,
                this.resourceSectionHeader,
                this.dataSectionHeader,
                this.relocationSectionHeader
            };
        }

        /// <summary>
        /// Pads to FileAlignment, records the raw pointer and rounds offset plus rvaOffsetDiff up
        /// to SectionAlignment. For example, with diff 0, offset 0x200 and alignment 0x2000, .text
        /// gets address 0x2000 and diff 0x1E00; a next section at offset 0x1400 gives 0x3200,
        /// rounded up to 0x4000, and diff 0x2C00.
        /// </summary>
        private unsafe void SetSectionStart( SectionHeader* sectionHeader )
        {
            this.mainWriter.Align( this.Module.ImageProperties.FileAlignment );
            sectionHeader->PointerToRawData = (uint) this.mainWriter.Offset;
            sectionHeader->VirtualAddress = ((uint) (this.rvaOffsetDiff + this.mainWriter.Offset)).Align( this.Module.ImageProperties.SectionAlignment );
            this.rvaOffsetDiff = (uint) ( sectionHeader->VirtualAddress - this.mainWriter.Offset );
        }

        /// <summary>
        /// VirtualSize counts bytes up to the next 8-byte boundary; SizeOfRawData also includes the
        /// file-alignment padding. For example, a section starting at 0x200 with the writer at
        /// 0x5A3 pads to 0x5A8 (VirtualSize 0x3A8), then to 0x600 (SizeOfRawData 0x400).
        /// </summary>
        private unsafe void SetSectionEnd(SectionHeader* sectionHeader, bool align = true)
        {
            this.mainWriter.Align( 8 );
            sectionHeader->VirtualSize = (uint) ( this.mainWriter.Offset - sectionHeader->PointerToRawData );
            if (align)
            {
                this.mainWriter.Align( this.Module.ImageProperties.FileAlignment );
            }

            sectionHeader->SizeOfRawData = (uint) ( this.mainWriter.Offset - sectionHeader->PointerToRawData );
        }

        private unsafe uint GetCurrentRva( SectionHeader* sectionHeader )
        {
            return GetRva(sectionHeader, this.mainWriter.Offset);
        }

        /// <summary>
        /// Maps a file offset inside the section to an RVA; the section must already have been
        /// started. For example, offset 0x250 in a section at raw 0x200 and address 0x2000 gives
        /// 0x2050.
        /// </summary>
        private static unsafe uint GetRva(SectionHeader* sectionHeader, long offset)
        {
            return (uint) ( offset - sectionHeader->PointerToRawData ) + sectionHeader->VirtualAddress;
        }

        private void WriteTextSection()
        {
            using (CoreBenchmark.PeWriter?.Measure( nameof(WriteTextSection) ))
            {
                this.WriteTextSectionCore();
            }
        }

        /// <summary>
        /// Lays out .text in a fixed order, where each step uses the current RVA or offset left by
        /// the previous one and patches the COR header and data directories as it goes.
        /// </summary>
        private unsafe void WriteTextSectionCore()
        {
            this.SetSectionStart( this.textSectionHeader );

            if ( this.optionalHeader32 != null )
            {
                // The import address table is placed at the very start of .text and only for PE32
                // images.
                this.WriteImportAddressTable();
            }

            this.WriteCorHeader();

            uint guid;
            using ( CoreBenchmark.PeWriter?.Measure( "ModuleWriter.Prepare" ) )
            {
                // Prepare yields a GUID whose segment is looked up only in deterministic mode.
                this.moduleWriter.Prepare( out guid );
            }

            if ( this.Options.Deterministic )
            {
                this.mvidSegment = this.MetadataWriter.GetGuidSegment( guid );
            }

            using ( CoreBenchmark.PeWriter?.Measure( "DebugWriter.Prepare" ) )
            {
                this.moduleWriter.DebugWriter?.Prepare();
            }

            using ( CoreBenchmark.PeWriter?.Measure( "ModuleWriter.WriteMethodBodies" ) )
            {
                // Method bodies receive their starting RVA so addresses they compute match their
                // final position.
                this.moduleWriter.WriteMethodBodies( this.mainWriter, this.GetCurrentRva( this.textSectionHeader ) );
            }

            // Signature space is reserved after the method bodies and before the metadata, so it
            // lies inside .text.
            this.AllocStrongNameSignature();

            this.mainWriter.Align( 4 );

            // Metadata starts on a 4-byte boundary, and its directory is measured from here.
            int metadataOffset = this.mainWriter.Offset;

            var imageProperties = this.Module.ImageProperties.MetadataProperties;
            if ( this.Options.ApplyWinRtProjections )
            {
                // The properties are cloned so that overriding the version string does not change
                // the module's own settings.
                imageProperties = imageProperties.Clone();
                imageProperties.VersionString = "v4.0.30319";
            }

            using ( CoreBenchmark.PeWriter?.Measure( "MetadataWriter.WriteMetadata" ) )
            {
                this.MetadataWriter.WriteMetadata(this.mainWriter, this.moduleWriter, imageProperties, null);
            }

            // The metadata directory spans from metadataOffset to wherever WriteMetadata stopped.
            this.corHeader->Metadata =
                new DataDirectory(
                    GetRva(this.textSectionHeader, metadataOffset),
                    (uint) ( this.mainWriter.Offset - metadataOffset ) );

            // If there is an entry point, set it in the COR header.
            if ( this.Module.EntryPoint != null )
            {
                this.corHeader->EntryPointToken = this.moduleWriter.GetMappedDeclarationToken( this.Module.EntryPoint ).Value;
            }

            // We write resources in the .text section, nonetheless the data directory has to point to this section.
            if ( this.segmentedResourceWriter.Offset > 0 )
            {
                uint resourcesRva = this.GetCurrentRva( this.textSectionHeader );
                uint resourcesSize = (uint) this.segmentedResourceWriter.Offset;
                this.mainWriter.Include( this.segmentedResourceWriter );
                this.corHeader->Resources = new DataDirectory( resourcesRva, resourcesSize );
            }

            if (!this.Options.MetadataOnly)
            {
                // Only Default-kind data goes into .text; Data-kind data is written later into
                // .data by WriteDataSectionCore.
                this.moduleWriter.WriteDataSection( this.mainWriter, this.GetCurrentRva( this.textSectionHeader ), DataSectionKind.Default );
            }

            // Import tables and the entry stub are written only for PE32, after the data and
            // before the debug table.
            if ( this.optionalHeader32 != null )
            {
                this.WriteImportTables();
                this.WriteEntryPoint();
            }

            this.WriteDebugTable();

            // .text is padded to FileAlignment so the next section starts on a file boundary.
            this.SetSectionEnd( this.textSectionHeader, true );

            if ( this.optionalHeader32 != null )
            {
                // CodeSize is the padded raw size of .text, not its virtual size.
                this.optionalHeader32->CodeSize = this.textSectionHeader->SizeOfRawData;
                this.optionalHeader32->BaseOfCode = this.textSectionHeader->VirtualAddress;
            }
            else
            {
                this.optionalHeader64->CodeSize = this.textSectionHeader->SizeOfRawData;
                this.optionalHeader64->BaseOfCode = this.textSectionHeader->VirtualAddress;
            }
        }

        /// <summary>
        /// Does nothing when options are None; otherwise loads key info, reserves a 4-aligned
        /// signature-sized block in .text and points the COR header's strong-name directory at it.
        /// </summary>
        private unsafe void AllocStrongNameSignature()
        {
            if ( this.strongNameOptions == StrongNameOptions.None )
            {
                return;
            }

            this.strongNameKeyInfo = strongNameService.GetKeyInfo( this.strongNameKey );
            this.mainWriter.Align( 4 );
            this.strongNameOffset = this.mainWriter.Offset;

            this.corHeader->StrongNameSignature = new DataDirectory(
                this.GetCurrentRva( this.textSectionHeader ),
                (uint) this.strongNameKeyInfo.SignatureSize );

            // The reserved segment is where SignContent later writes the signature.
            this.strongNameData = this.mainWriter.ReserveSegment( this.strongNameKeyInfo.SignatureSize );
        }

        /// <summary>
        /// Yields the image pieces to hash: the first peHeadersSize bytes, then skips the padding
        /// up to the file-aligned header end and skips the signature block. For example, with
        /// peHeadersSize 0x178 and FileAlignment 0x200, bytes 0 to 0x178 are yielded and the next
        /// 0x88 skipped.
        /// </summary>
        private IEnumerable<ManagedBufferSegment> GetStrongNameContent()
        {
            int remainingHeaderToSign = this.peHeadersSize;
            int remainingHeader = (int) ( (uint) this.peHeadersSize ).Align( this.Module.ImageProperties.FileAlignment );

            foreach (ManagedBufferSegment segment in this.mainWriter)
            {
                int startOffset = segment.Offset;
                int remainingLength = segment.Length;

                while (remainingLength > 0)
                {
                    // Header accounting can span several buffer segments, so it loops within a
                    // segment until both counters reach zero.
                    if (remainingHeader > 0)
                    {
                        int length = 0;
                        if (remainingHeaderToSign > 0)
                        {
                            length = Math.Min(remainingHeaderToSign, remainingLength);
                            yield return new ManagedBufferSegment(segment.Buffer, startOffset, length);
                            remainingHeaderToSign -= length;
                        }
                        else
                        {
                            length = Math.Min(remainingHeader, remainingLength);
                        }

                        remainingHeader -= length;
                        startOffset += length;
                        remainingLength -= length;
                        // Any bytes of this segment left after the header range are handled in the
                        // next iteration.
                        continue;
                    }
                    else if ( ReferenceEquals(this.strongNameData.Buffer, segment.Buffer) &&
                              startOffset < this.strongNameData.Offset + this.strongNameData.Length &&
                              this.strongNameData.Offset < startOffset + remainingLength )
                    {
                        // Handle strong name signature.
                        int nextHead = this.strongNameData.Offset - startOffset;
                        // Counts the bytes after the signature, treating the signature as lying
                        // wholly inside this segment's range. For example, start 100, length 500,
                        // signature at 300 with length 128 gives nextHead 200 and length 172,
                        // yielding 100 to 300 and 428 to 600.
                        int length = remainingLength - nextHead - this.strongNameData.Length;
                        if ( nextHead > 0 )
                        {
                            yield return new ManagedBufferSegment( segment.Buffer, startOffset, nextHead );
                        }
                        if ( length > 0 )
                        {
                            yield return new ManagedBufferSegment( segment.Buffer, this.strongNameData.Offset + this.strongNameData.Length, length );
                        }
                        // Both sides of the signature are yielded, so the rest of this segment is
                        // done.
                        break;
                    }
                    else
                    {
                        // All other data should be signed now.
                        yield return new ManagedBufferSegment(segment.Buffer, startOffset, remainingLength);
                        // The rest of the segment is yielded in one piece.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the COR header with the module's attributes minus StrongNameRequired and
        /// NativeEntryPoint plus ILOnly, adds StrongNameRequired back only when strongNameSign is
        /// set, and records the CLI header directory; metadata, entry token, resources and
        /// strong-name fields are patched later.
        /// </summary>
        private unsafe void WriteCorHeader()
        {
            ImageAttributes attributes = this.Module.ImageProperties.Attributes & ~(ImageAttributes.StrongNameRequired | ImageAttributes.NativeEntryPoint) | ImageAttributes.ILOnly;
            
            if (this.strongNameSign)
            {
                attributes |= ImageAttributes.StrongNameRequired;
            }
            
            int offset = this.mainWriter.Offset;
            this.corHeader = (CorHeader*) this.mainWriter.Move( sizeof(CorHeader) );
            this.corHeader->Cb = (uint) sizeof(CorHeader);
            this.corHeader->MajorRuntimeVersion = (ushort)this.Module.ImageProperties.RuntimeMajorVersion;
            this.corHeader->MinorRuntimeVersion = (ushort)this.Module.ImageProperties.RuntimeMinorVersion;
            this.corHeader->Flags = (uint)attributes;

            this.dataDirectories->CliHeaderTable = new DataDirectory(
                GetRva(this.textSectionHeader, offset),
                (uint) sizeof(CorHeader) );
        }

        /// <summary>
        /// Reserves room for two lookup entries at the current RVA and records the directory;
        /// WriteImportTables later sets the first entry to the hint/name RVA.
        /// </summary>
        private unsafe void WriteImportAddressTable()
        {
            uint rva = this.GetCurrentRva( this.textSectionHeader );
            uint size;
            if ( this.Module.ImageProperties.Kind == PeKind.Pe32 )
            {
                size = 2 * (uint) sizeof(ImportLookup32);
            }
            else
            {
                size = 2 * (uint) sizeof(ImportLookup64);
            }

            this.importAddressTable = this.mainWriter.Move( (int) size );
            this.dataDirectories->ImportAddressTable = new DataDirectory( rva, size );
        }

        /// <summary>
        /// Writes the import directory and a second directory-sized slot, a two-entry lookup table,
        /// the DLL name and the hint/name entry; both the lookup table and the address table point
        /// at that hint/name.
        /// </summary>
        private unsafe void WriteImportTables()
        {
            // Get the RVA of the import table.
            this.mainWriter.Reserve( 1024 );
            this.mainWriter.Align( 4 );
            int offset = this.mainWriter.Offset;
            uint importTableRva = this.GetCurrentRva( this.textSectionHeader );
            this.importDirectory = (ImportDirectory*) this.mainWriter.Move( sizeof(ImportDirectory) );
            // The second import directory slot is skipped without keeping a pointer.
            this.mainWriter.Move( sizeof(ImportDirectory) );

            // Write the name table.
            uint nameTableRva = this.GetCurrentRva( this.textSectionHeader );

            void* nameTable;
            if ( this.Module.ImageProperties.Kind == PeKind.Pe32 )
            {
                nameTable = this.mainWriter.Move( 2 * sizeof(ImportLookup32) );
            }
            else
            {
                nameTable = this.mainWriter.Move( 2 * sizeof(ImportLookup64) );
            }

            this.mainWriter.Align( 4 );
            this.importDirectory->NameRVA = this.GetCurrentRva( this.textSectionHeader );
            this.mainWriter.WriteNullTerminatedStringUtf8( "mscoree.dll" );

            this.mainWriter.Align( 16 );
            uint entryPointNameRva = this.GetCurrentRva( this.textSectionHeader );
            // A zero hint precedes the entry function name.
            this.mainWriter.WriteInt16( 0 );
            this.mainWriter.WriteNullTerminatedStringUtf8( this.Module.EntryPoint == null ? "_CorDllMain" : "_CorExeMain" );
            this.mainWriter.Align( 16 );

            // Write the import directory.
            this.importDirectory->ImportLookupTableRVA = nameTableRva;
            this.importDirectory->ImportAddressTableRVA = this.dataDirectories->ImportAddressTable.Rva;

            if ( this.Module.ImageProperties.Kind == PeKind.Pe32 )
            {
                ImportLookup32.SetName( (ImportLookup32*) this.importAddressTable, entryPointNameRva );
                ImportLookup32.SetName( (ImportLookup32*) nameTable, entryPointNameRva );
            }
            else
            {
                ImportLookup64.SetName( (ImportLookup64*) this.importAddressTable, entryPointNameRva );
                ImportLookup64.SetName( (ImportLookup64*) nameTable, entryPointNameRva );
            }

            // Fix RVA in data directories.
            this.dataDirectories->ImportTable = new DataDirectory( importTableRva, (uint) ( this.mainWriter.Offset - offset ) );
        }

        /// <summary>
        /// Points EntryPointRva at a stub made of a 16-bit value followed by the absolute address
        /// of the import address table. For example, base 0x400000 and table RVA 0x2000 give
        /// 0x402000.
        /// </summary>
        private unsafe void WriteEntryPoint()
        {
            // Set the RVA of the entry point in the optional header.
            uint entryPointRva = this.GetCurrentRva( this.textSectionHeader );
            if ( this.Module.ImageProperties.Kind == PeKind.Pe32 )
            {
                this.optionalHeader32->EntryPointRva = entryPointRva;
            }
            else
            {
                this.optionalHeader64->EntryPointRva = entryPointRva;
            }

            // Write entry point stub.
            this.mainWriter.WriteUInt16( 0x25FF );
            // PointerToOffset turns the pointer saved in WriteImportAddressTable back into a file
            // offset so its RVA can be computed.
            ulong importAddress = this.Module.ImageProperties.BaseAddress + GetRva(this.textSectionHeader, this.mainWriter.PointerToOffset(this.importAddressTable));
            // The stub's address operand holds an absolute address and must be relocated when the
            // image base changes.
            this.entryPointFixupRva = GetRva(this.textSectionHeader, this.mainWriter.Offset);
            if ( this.Module.ImageProperties.Kind == PeKind.Pe32 )
            {
                this.mainWriter.WriteUInt32( (uint) importAddress );
            }
            else
            {
                this.mainWriter.WriteUInt64( importAddress );
            }
        }

        /// <summary>
        /// Writes one relocation block with a single entry covering the entry stub's address
        /// operand. For example, fixup RVA 0x2A36 gives PageRva 0x2000 and entry offset 0xA36; the
        /// section exists only for PE32.
        /// </summary>
        private unsafe void WriteRelocSection()
        {
            if ( this.relocationSectionHeader == null )
            {
                return;
            }

            this.SetSectionStart( this.relocationSectionHeader );

            // Allocate memory for the relocation block.
            this.mainWriter.Reserve( sizeof(RelocationBlock) + sizeof(RelocationEntry) + 4 );

            // Write the single page relocation block.
            RelocationBlock* relocBlock = (RelocationBlock*) this.mainWriter.Move( sizeof(RelocationBlock) );
            relocBlock->PageRva = this.entryPointFixupRva & 0xFFFFF000;
            // Block size is header plus one entry rounded up to 4 bytes.
            relocBlock->BlockSize = ((uint) ( sizeof(RelocationBlock) + sizeof(RelocationEntry) )).Align( 4 );

            // Write a relocation entry.
            RelocationEntry* relocEntry = (RelocationEntry*) this.mainWriter.Move( sizeof(RelocationEntry) );
            relocEntry->Offset = this.entryPointFixupRva & 0xFFF;
            relocEntry->Type = RelocationEntryType.IMAGE_REL_BASED_HIGHLOW;

            this.mainWriter.Align( 4 );

            this.SetSectionEnd( this.relocationSectionHeader, true );

            // The directory size is the block size, not the padded section size.
            this.dataDirectories->BaseRelocationTable = new DataDirectory( this.relocationSectionHeader->VirtualAddress, relocBlock->BlockSize );
        }

        /// <summary>
        /// Reserves one debug directory entry per debug record, then lets DebugWriter fill each
        /// entry and write its payload directly after; when a payload is written, its size, file
        /// offset and RVA are set here from the measured bytes.
        /// </summary>
        private unsafe void WriteDebugTable()
        {
            if ( this.moduleWriter.DebugWriter == null )
            {
                return;
            }

            this.debugTableOffset = this.mainWriter.Offset;

            int directoryCount = this.moduleWriter.DebugWriter.DebugDirectoryCount;
            int tableSize = sizeof(DebugDirectory) * directoryCount;

            this.debugDirectory = (DebugDirectory*) this.mainWriter.Move( tableSize );

            for ( int i = 0; i < directoryCount; i++ )
            {
                int startPosition = this.mainWriter.Offset;
                this.moduleWriter.DebugWriter.WriteDebugDirectory( i, this.debugDirectory + i, this.mainWriter,
                    action => this.pdbFixupActions.Add( action ) );

                uint dataSize = (uint) ( this.mainWriter.Offset - startPosition );

                if (dataSize > 0)
                {
                    this.debugDirectory[i].SizeOfData = dataSize;
                    this.debugDirectory[i].PointerToRawData = (uint) startPosition;
                    this.debugDirectory[i].AddressOfRawData = GetRva( this.textSectionHeader, startPosition );
                }
            }

            // The directory covers only the entries, not the payloads that follow them.
            this.dataDirectories->DebugTable = new DataDirectory(
                GetRva( this.textSectionHeader, this.debugTableOffset ),
                (uint) tableSize );
        }

        private void WriteDataSection()
        {
            using (CoreBenchmark.PeWriter?.Measure( nameof(WriteDataSection) ))
            {
                this.WriteDataSectionCore();
            }
        }

        /// <summary>
        /// Places Data-kind data in its own section when one exists; the data writer receives the
        /// section's starting RVA.
        /// </summary>
        private unsafe void WriteDataSectionCore()
        {
            if ( this.dataSectionHeader == null )
            {
                return;
            }

            this.SetSectionStart( this.dataSectionHeader );
            this.moduleWriter.WriteDataSection( this.mainWriter, this.GetCurrentRva( this.dataSectionHeader ), DataSectionKind.Data );
            this.SetSectionEnd( this.dataSectionHeader, true );
        }

        /// <summary>
        /// Writes unmanaged resources into .rsrc, giving the resource writer the section's RVA; the
        /// directory size is the written bytes rounded up to 4, excluding file padding.
        /// </summary>
        private unsafe void WriteResourcesSection()
        {
            if ( this.resourceSectionHeader == null )
            {
                return;
            }

            this.SetSectionStart( this.resourceSectionHeader );
            int start = this.mainWriter.Offset;
            new UnmanagedResourceImageWriter(this, this.mainWriter, this.GetCurrentRva(this.resourceSectionHeader)).WriteResourceSection();
            int end = this.mainWriter.Offset;
            this.SetSectionEnd( this.resourceSectionHeader, true );

            this.dataDirectories->ResourceTable = new DataDirectory(
                this.resourceSectionHeader->VirtualAddress,
                ((uint) ( end - start )).Align( 4 ) );
        }

        /// <summary>
        /// Writes a 4-byte length placeholder, lets the callback write the body, then patches the
        /// length and returns the prefix offset within the resource blob. For example, starting at
        /// 40 with a 100-byte body, the writer ends at 144, the size is 144 - 40 - 4 = 100, and 40
        /// is returned.
        /// </summary>
        public unsafe uint WriteManagedResource(Action<SegmentedBufferWriter> writeAction)
        {
            uint resourceStart = (uint) this.segmentedResourceWriter.Offset;
            uint* sizePtr = (uint*) this.segmentedResourceWriter.Move( 4 );
            writeAction( this.segmentedResourceWriter );
            *sizePtr = (uint) (this.segmentedResourceWriter.Offset - (long) ((ulong) resourceStart) - 4);
            return resourceStart;
        }

        /// <summary>
        /// Releases both buffer writers and the module writer.
        /// </summary>
        public void Dispose()
        {
            this.mainWriter.Dispose();
            this.moduleWriter.Dispose();
            this.segmentedResourceWriter.Dispose();
        }

        /// <summary>
        /// Wraps a possibly null section header pointer with implicit conversions both ways, so
        /// headers can be stored in arrays and read back in foreach loops.
        /// </summary>
        private struct SectionHeaderPointer
        {
            public readonly unsafe SectionHeader* Pointer;

            private unsafe SectionHeaderPointer(SectionHeader* pointer)
            {
                this.Pointer = pointer;
            }

            // ReSharper disable once InconsistentNaming
            public static unsafe implicit operator PeWriter.SectionHeaderPointer(SectionHeader* header)
            {
                return new PeWriter.SectionHeaderPointer( header );
            }

            // ReSharper disable once InconsistentNaming
            public static unsafe implicit operator SectionHeader*( PeWriter.SectionHeaderPointer header )
            {
                return header.Pointer;
            }
        }
    }
