using System;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    /// <summary>
    /// The MS-DOS header (the first 64 bytes of a PE file), followed in the file by the usual stub program.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal unsafe struct DosHeader
    {
        /// <summary>Size of the header and the stub program together; the NT header follows.</summary>
        public const int Size = 0x80;

        public fixed byte Header[0x3C];

        /// <summary>File offset of the NT header ('PE\0\0').</summary>
        public uint NewExeHeaderRva;

        // The 64-byte header, then the stub that prints "This program cannot be run in DOS mode." (ECMA-335 II.25.2.1).
        private static readonly byte[] stub =
        {
            0x4d, 0x5a, 0x90, 0x00, 0x03, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0xff, 0xff, 0x00, 0x00,
            0xb8, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00,
            0x0e, 0x1f, 0xba, 0x0e, 0x00, 0xb4, 0x09, 0xcd, 0x21, 0xb8, 0x01, 0x4c, 0xcd, 0x21, 0x54, 0x68,
            0x69, 0x73, 0x20, 0x70, 0x72, 0x6f, 0x67, 0x72, 0x61, 0x6d, 0x20, 0x63, 0x61, 0x6e, 0x6e, 0x6f,
            0x74, 0x20, 0x62, 0x65, 0x20, 0x72, 0x75, 0x6e, 0x20, 0x69, 0x6e, 0x20, 0x44, 0x4f, 0x53, 0x20,
            0x6d, 0x6f, 0x64, 0x65, 0x2e, 0x0d, 0x0d, 0x0a, 0x24, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };

        /// <summary>
        /// Writes the header and the stub program and returns the header, so that the caller sets the offset of the NT header.
        /// </summary>
        public static DosHeader* WriteStub( BufferWriter writer )
        {
            DosHeader* header = (DosHeader*) writer.GetAddress( Size );
            writer.WriteBytes( stub );
            return header;
        }
    }

    /// <summary>Characteristics of the COFF file header.</summary>
    [Flags]
    internal enum ImageFileCharacteristics : ushort
    {
        IMAGE_FILE_RELOCS_STRIPPED = 0x0001,
        IMAGE_FILE_EXECUTABLE_IMAGE = 0x0002,
        IMAGE_FILE_LINE_NUMS_STRIPPED = 0x0004,
        IMAGE_FILE_LOCAL_SYMS_STRIPPED = 0x0008,
        IMAGE_FILE_LARGE_ADDRESS_AWARE = 0x0020,
        IMAGE_FILE_32BIT_MACHINE = 0x0100,
        IMAGE_FILE_DEBUG_STRIPPED = 0x0200,
        IMAGE_FILE_SYSTEM = 0x1000,
        IMAGE_FILE_DLL = 0x2000,
    }

    /// <summary>The PE signature and the COFF file header.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct NtHeader
    {
        public uint Signature;
        private ushort machine;

        public ImageFileMachine Machine
        {
            get => (ImageFileMachine) this.machine;
            set => this.machine = (ushort) value;
        }

        public ushort NumberOfSections;
        public uint Timestamp;
        public uint SymbolTablePointer;
        public uint NumberOfSymbols;
        public ushort OptionalHeaderSize;
        public ImageFileCharacteristics Characteristics;
    }

    /// <summary>Address and size of a directory.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct DataDirectory
    {
        public uint Rva;
        public uint Size;

        public DataDirectory( uint rva, uint size )
        {
            this.Rva = rva;
            this.Size = size;
        }
    }

    /// <summary>Optional header of a PE32 image, without its data directories.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct OptionalHeader32
    {
        public PeKind Magic;
        public byte LinkerMajorVersion;
        public byte LinkerMinorVersion;
        public uint CodeSize;
        public uint InitializedDataSize;
        public uint UninitializedDataSize;
        public uint EntryPointRva;
        public uint BaseOfCode;
        public uint BaseOfData;
        public uint ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort OsMajor;
        public ushort OsMinor;
        public ushort UserMajor;
        public ushort UserMinor;
        public ushort SubsysMajor;
        public ushort SubsysMinor;
        public uint Reserved;
        public uint ImageSize;
        public uint HeaderSize;
        public uint Checksum;
        public ushort Subsystem;
        public ushort DllFlags;
        public uint StackReserveSize;
        public uint StackCommitSize;
        public uint HeapReserveSize;
        public uint HeapCommitSize;
        public uint LoaderFlags;
        public uint NumberOfDataDirectories;
    }

    /// <summary>Optional header of a PE32+ image, without its data directories.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct OptionalHeader64
    {
        public PeKind Magic;
        public byte LinkerMajorVersion;
        public byte LinkerMinorVersion;
        public uint CodeSize;
        public uint InitializedDataSize;
        public uint UninitializedDataSize;
        public uint EntryPointRva;
        public uint BaseOfCode;
        public ulong ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort OsMajor;
        public ushort OsMinor;
        public ushort UserMajor;
        public ushort UserMinor;
        public ushort SubsysMajor;
        public ushort SubsysMinor;
        public uint Reserved;
        public uint ImageSize;
        public uint HeaderSize;
        public uint Checksum;
        public ushort Subsystem;
        public ushort DllFlags;
        public ulong StackReserveSize;
        public ulong StackCommitSize;
        public ulong HeapReserveSize;
        public ulong HeapCommitSize;
        public uint LoaderFlags;
        public uint NumberOfDataDirectories;
    }

    /// <summary>A section header.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal unsafe struct SectionHeader
    {
        public fixed byte Name[8];
        public uint VirtualSize;
        public uint VirtualAddress;
        public uint SizeOfRawData;
        public uint PointerToRawData;
        public uint PointerToRelocations;
        public uint PointerToLineNumbers;
        public ushort NumberOfRelocations;
        public ushort NumberOfLineNumbers;
        public SectionFlags Flags;

        public static void SetName( SectionHeader* header, string name )
        {
            for ( int i = 0; i < 8; i++ )
            {
                header->Name[i] = i < name.Length ? (byte) name[i] : (byte) 0;
            }
        }
    }

    /// <summary>The CLI header (ECMA-335 II.25.3.3).</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorHeader
    {
        public uint Cb;
        public ushort MajorRuntimeVersion;
        public ushort MinorRuntimeVersion;
        public DataDirectory Metadata;
        public uint Flags;
        public uint EntryPointToken;
        public DataDirectory Resources;
        public DataDirectory StrongNameSignature;
        public DataDirectory CodeManagerTable;
        public DataDirectory VTableFixups;
        public DataDirectory ExportAddressTableJumps;
        public DataDirectory ManagedNativeHeader;
    }

    /// <summary>Header of a metadata stream; the stream name follows it, null-terminated and padded to 4 bytes.</summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorStreamHeader
    {
        public uint Offset;
        public uint Size;
    }
}
