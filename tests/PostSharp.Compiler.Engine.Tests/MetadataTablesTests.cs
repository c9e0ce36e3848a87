/*
 * Compares the engine's binary layer with System.Reflection.Metadata as a reference. It covers the
 * PE and table readers on this test assembly, and Copy from wide tables into a narrower instance,
 * which sorts keyed tables and rewrites references into moved rows. It also covers the metadata
 * writer's output read back by both readers, a module's unmanaged resources and their .res file,
 * and a file with only an MZ start that must give no reader. The writer tests back their tables
 * with a pinned managed array handed to SetAddress and freed afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;
using SrmMetadataReader = System.Reflection.Metadata.MetadataReader;

namespace PostSharp.Compiler.Engine.Tests
{
    // The engine reads an image's raw metadata tables (PeReader, MetadataTables) the way the assembly identity reader
    // and the image loader do; System.Reflection.Metadata reading the same file is the reference.
    public class MetadataTablesTests
    {
        /// <summary>
        /// The test assembly itself is a real image that both readers can open.
        /// </summary>
        private static readonly string path = typeof(MetadataTablesTests).Assembly.Location;

        public MetadataTablesTests()
        {
            // Modules read into the code model need the licence manager that the host starts first.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        [Fact]
        public void ReadsTheTablesOfThisAssembly()
        {
            // Maps the file and reads its PE structure; a null reader would mean the file was not
            // recognised as an image.
            using var image = MappedFileImage.GetFileImage( path );
            var peReader = PeReader.GetPeReader( image );
            Assert.NotNull( peReader );

            using var stream = File.OpenRead( path );
            using var srmPeReader = new PEReader( stream );
            SrmMetadataReader srm = srmPeReader.GetMetadataReader();

            Assert.Equal( srm.MetadataVersion, peReader.ImageProperties.MetadataProperties.VersionString );
            // This holds only while the test assembly is built as a 32-bit-format image.
            Assert.Equal( PeKind.Pe32, peReader.ImageProperties.Kind );

            using var tables = MetadataTables.GetInstance( peReader.MetadataReader );

            // Row counts of six tables must agree. The engine's ordinal enum, cast to int, indexes
            // its Tables array directly.
            foreach ( var (ordinal, index) in new[]
                     {
                         (MetadataTableOrdinal.TypeRef, TableIndex.TypeRef), (MetadataTableOrdinal.TypeDef, TableIndex.TypeDef),
                         (MetadataTableOrdinal.Method, TableIndex.MethodDef), (MetadataTableOrdinal.MemberRef, TableIndex.MemberRef),
                         (MetadataTableOrdinal.CustomAttribute, TableIndex.CustomAttribute), (MetadataTableOrdinal.AssemblyRef, TableIndex.AssemblyRef)
                     } )
            {
                Assert.Equal( srm.GetTableRowCount( index ), tables.Tables[(int) ordinal].RowCount );
            }

            // The assembly row: name, version, no public key.
            var assemblyRow = tables.AssemblyTable.GetRow( 0 );
            // Row 0 is the only Assembly row, and its name and version must match reflection's
            // view. The public-key assertion holds only while this assembly is not signed.
            var name = typeof(MetadataTablesTests).Assembly.GetName();
            Assert.Equal( name.Name, tables.AssemblyNameColumn.GetValue( assemblyRow ) );
            Assert.Equal( name.Version.Major, tables.AssemblyMajorVersionColumn.GetValue( assemblyRow ) );
            Assert.Equal( name.Version.Minor, tables.AssemblyMinorVersionColumn.GetValue( assemblyRow ) );
            Assert.Null( tables.AssemblyPublicKeyColumn.GetValueByteArray( assemblyRow ) );
            Assert.Equal( srm.GetGuid( srm.GetModuleDefinition().Mvid ), tables.ModuleMvidColumn.GetValue( tables.ModuleTable.GetRow( 0 ) ) );

            // This class: its row, the run of its methods, and the coded base-type token.
            MetadataRow typeRow = tables.TypeDefTable.GetRow( 0 );
            // Walks the TypeDef rows comparing names. GetNextRow past the last row gives a null
            // row, which ends the loop and fails the assertion below if the class is missing.
            while ( !typeRow.IsNull && tables.TypeDefNameColumn.GetValue( typeRow ) != nameof(MetadataTablesTests) )
            {
                typeRow = tables.TypeDefTable.GetNextRow( typeRow );
            }

            Assert.False( typeRow.IsNull );
            Assert.Equal( typeof(MetadataTablesTests).Namespace, tables.TypeDefNamespaceColumn.GetValue( typeRow ) );

            // The row's token gives the row id that SRM's handles use, so both readers see the
            // same type. Extends is a coded index, and its decoded token must equal the full token
            // of SRM's base type.
            var token = tables.TypeDefTable.GetToken( typeRow );
            var srmType = srm.GetTypeDefinition( MetadataTokens.TypeDefinitionHandle( token.GetRowId() ) );
            Assert.Equal( MetadataTokens.GetToken( srmType.BaseType ), (int) tables.TypeDefExtendsColumn.GetValue( typeRow ).Value );

            // The method list gives an inclusive range of Method rows, so the count is last -
            // first + 1. The next two asserts rely on methods laid out in declaration order: the
            // constructor, then this test.
            tables.TypeDefMethodListColumn.GetValueRange( typeRow, out var firstMethod, out var lastMethod );
            Assert.Equal( srmType.GetMethods().Count, lastMethod.Index - firstMethod.Index + 1 );
            Assert.Equal( ".ctor", tables.MethodNameColumn.GetValue( tables.MethodTable.GetRow( firstMethod ) ) );
            Assert.Equal( nameof(this.ReadsTheTablesOfThisAssembly), tables.MethodNameColumn.GetValue( tables.MethodTable.GetRow( firstMethod.Index + 1 ) ) );
        }

        // The writer fills wide tables in declaration order and compresses them with Copy: tables with a primary key
        // come out sorted by it, and what points into a reordered table follows its rows (here a constraint and a
        // custom attribute on generic parameters written in the wrong order, and an IL token of one of them).
        [Fact]
        public unsafe void CopySortsKeyedTablesAndFollowsTheirRows()
        {
            using var writer = new PostSharp.Sdk.Binary.MetadataWriter( true );
            // Row counts by table ordinal. TypeDef and TypeRef rows are only pointed at;
            // GenericParam and GenericParamConstraint each get two rows below.
            var sizes = new int[64];
            sizes[(int) MetadataTableOrdinal.TypeDef] = 2;
            sizes[(int) MetadataTableOrdinal.TypeRef] = 1;
            sizes[(int) MetadataTableOrdinal.GenericParam] = 2;
            sizes[(int) MetadataTableOrdinal.GenericParamConstraint] = 2;

            // AllLarge makes every heap-index column 4 bytes wide. The pinned array of TotalSize
            // bytes gives SetAddress a fixed address until it is freed at the end.
            var wide = MetadataTables.GetInstance( writer, HeapSizes.AllLarge, sizes );
            var wideMemory = GCHandle.Alloc( new byte[wide.TotalSize], GCHandleType.Pinned );
            wide.SetAddress( wideMemory.AddrOfPinnedObject() );

            // "U" of the second type is written before "T" of the first; each has one constraint.
            var u = wide.GenericParamTable.AllocRow();
            wide.GenericParamOwnerColumn.SetValue( u, MetadataToken.CreateFromIndex( TokenType.TypeDef, 1 ) );
            wide.GenericParamNameColumn.SetValue( u, "U" );
            var t = wide.GenericParamTable.AllocRow();
            wide.GenericParamOwnerColumn.SetValue( t, MetadataToken.CreateFromIndex( TokenType.TypeDef, 0 ) );
            wide.GenericParamNameColumn.SetValue( t, "T" );

            // Constraint owners point at those row indexes: onU at 0 (U) and onT at 1 (T).
            var onU = wide.GenericParamConstraintTable.AllocRow();
            wide.GenericParamConstraintOwnerColumn.SetValue( onU, MetadataToken.CreateFromIndex( TokenType.GenericParam, 0 ) );
            wide.GenericParamConstraintConstraintColumn.SetValue( onU, MetadataToken.CreateFromIndex( TokenType.TypeRef, 0 ) );
            var onT = wide.GenericParamConstraintTable.AllocRow();
            wide.GenericParamConstraintOwnerColumn.SetValue( onT, MetadataToken.CreateFromIndex( TokenType.GenericParam, 1 ) );
            wide.GenericParamConstraintConstraintColumn.SetValue( onT, MetadataToken.CreateFromIndex( TokenType.TypeDef, 1 ) );

            // An IL-form token pointing at U's current row. AddTokenReference records its address
            // so Copy can rewrite it when U moves; since it is a local's address, it is valid only
            // while this method runs.
            uint ilToken = MetadataToken.CreateFromIndex( TokenType.GenericParam, 0 ).Value;
            wide.GenericParamTable.AddTokenReference( new MetadataToken( ilToken ), &ilToken );

            // Small heap indexes over the same row counts give a narrower layout, and the wide
            // tables' GetSortedTables is passed along; the size assertion confirms the layout did
            // shrink.
            var compressed = MetadataTables.GetInstance( writer, HeapSizes.None, sizes, wide.GetSortedTables() );
            Assert.True( compressed.TotalSize < wide.TotalSize );
            var compressedMemory = GCHandle.Alloc( new byte[compressed.TotalSize], GCHandleType.Pinned );
            compressed.SetAddress( compressedMemory.AddrOfPinnedObject() );

            // Copies every row, ordering GenericParam and GenericParamConstraint by owner, and
            // rewrites columns and recorded tokens that pointed at moved rows.
            MetadataTables.Copy( wide, compressed );

            // "T" (owner TypeDef 1) now comes first, and "U" second.
            Assert.Equal( 0, compressed.GenericParamOwnerColumn.GetValue( compressed.GenericParamTable.GetRow( 0 ) ).Index );
            Assert.Equal( 1, compressed.GenericParamOwnerColumn.GetValue( compressed.GenericParamTable.GetRow( 1 ) ).Index );
            // U moved from index 0 to index 1, and the recorded IL token followed it.
            Assert.Equal( MetadataToken.CreateFromIndex( TokenType.GenericParam, 1 ).Value, ilToken );

            // The constraints still belong to their parameters, and are sorted by them: T's (on TypeDef 1) first.
            var first = compressed.GenericParamConstraintTable.GetRow( 0 );
            var second = compressed.GenericParamConstraintTable.GetRow( 1 );
            // onT's owner was rewritten from 1 to 0, so it now sorts first with its TypeDef
            // constraint; onU follows with owner 1 and its TypeRef.
            Assert.Equal( 0, compressed.GenericParamConstraintOwnerColumn.GetValue( first ).Index );
            Assert.Equal( TokenType.TypeDef, compressed.GenericParamConstraintConstraintColumn.GetValue( first ).TokenType );
            Assert.Equal( 1, compressed.GenericParamConstraintOwnerColumn.GetValue( second ).Index );
            Assert.Equal( TokenType.TypeRef, compressed.GenericParamConstraintConstraintColumn.GetValue( second ).TokenType );

            // Released once both table sets are no longer read.
            wideMemory.Free();
            compressedMemory.Free();
        }

        // The metadata writer (heaps, tables stream, metadata root) writes the tables filled by a builder; the result is
        // read back by System.Reflection.Metadata and by the engine's own reader.
        [Fact]
        public unsafe void WrittenMetadataReadsBack()
        {
            using var writer = new PostSharp.Sdk.Binary.MetadataWriter( true );
            // Module, TypeDef and Assembly get one row each, which is enough for SRM to read an
            // assembly definition below.
            var sizes = new int[64];
            sizes[(int) MetadataTableOrdinal.Module] = 1;
            sizes[(int) MetadataTableOrdinal.TypeDef] = 1;
            sizes[(int) MetadataTableOrdinal.Assembly] = 1;

            // The builder hands these tables and sizes to WriteMetadata below.
            var builder = new TablesBuilder( MetadataTables.GetInstance( writer, HeapSizes.AllLarge, sizes ), sizes );
            var memory = GCHandle.Alloc( new byte[builder.Tables.TotalSize], GCHandleType.Pinned );
            builder.Tables.SetAddress( memory.AddrOfPinnedObject() );
            var tables = builder.Tables;
            var mvid = Guid.NewGuid();

            var module = tables.ModuleTable.AllocRow();
            tables.ModuleNameColumn.SetValue( module, "written.dll" );
            tables.ModuleMvidColumn.SetValue( module, mvid );

            var type = tables.TypeDefTable.AllocRow();
            // Null field and method ranges give <Module> no fields or methods.
            tables.TypeDefNameColumn.SetValue( type, "<Module>" );
            tables.TypeDefFieldListColumn.SetValueRange( type, MetadataToken.Null, MetadataToken.Null );
            tables.TypeDefMethodListColumn.SetValueRange( type, MetadataToken.Null, MetadataToken.Null );

            var assembly = tables.AssemblyTable.AllocRow();
            tables.AssemblyNameColumn.SetValue( assembly, "written" );
            tables.AssemblyHashAlgIdColumn.SetValue( assembly, 0x8004 );
            tables.AssemblyMajorVersionColumn.SetValue( assembly, (ushort) 1 );
            tables.AssemblyMinorVersionColumn.SetValue( assembly, (ushort) 2 );
            tables.AssemblyBuildNumberColumn.SetValue( assembly, (ushort) 3 );
            tables.AssemblyRevisionNumberColumn.SetValue( assembly, (ushort) 4 );
            // Written with no public key; SRM's reading of the definition below must still
            // succeed.
            tables.AssemblyPublicKeyColumn.SetValue( assembly, (byte[]) null );

            using var output = new SegmentedBufferWriter();
            // WriteMetadata writes the heaps, table stream and root into output; the table memory
            // is freed only after the bytes have been copied out.
            writer.WriteMetadata( output, builder, new MetadataProperties { VersionString = "v4.0.30319" } );
            byte[] bytes = output.ToArray();
            memory.Free();

            // The array stays pinned while both readers work on its pointer.
            fixed ( byte* pointer = bytes )
            {
                var srm = new SrmMetadataReader( pointer, bytes.Length );
                Assert.Equal( "v4.0.30319", srm.MetadataVersion );
                var definition = srm.GetAssemblyDefinition();
                Assert.Equal( "written", srm.GetString( definition.Name ) );
                Assert.Equal( new Version( 1, 2, 3, 4 ), definition.Version );
                Assert.Equal( "written.dll", srm.GetString( srm.GetModuleDefinition().Name ) );
                Assert.Equal( mvid, srm.GetGuid( srm.GetModuleDefinition().Mvid ) );
                // SRM handles are 1-based, so handle 1 is the only TypeDef row.
                Assert.Equal( "<Module>", srm.GetString( srm.GetTypeDefinition( MetadataTokens.TypeDefinitionHandle( 1 ) ).Name ) );

                // The engine's own reader must accept the same bytes and return the same assembly
                // name and MVID.
                var reader = new PostSharp.Sdk.Binary.MetadataReader();
                Assert.True( reader.Initialize( (IntPtr) pointer, null ) );
                using var readTables = MetadataTables.GetInstance( reader );
                Assert.Equal( "written", readTables.AssemblyNameColumn.GetValue( readTables.AssemblyTable.GetRow( 0 ) ) );
                Assert.Equal( mvid, readTables.ModuleMvidColumn.GetValue( readTables.ModuleTable.GetRow( 0 ) ) );
            }
        }

        /// <summary>
        /// A minimal builder for WriteMetadata: it returns the sizes it was given, ignores the
        /// compressed tables it is handed, and reports no PDB stream.
        /// </summary>
        private sealed class TablesBuilder : IMetadataTablesBuilder
        {
            private readonly int[] sizes;

            public TablesBuilder( MetadataTables tables, int[] sizes )
            {
                this.Tables = tables;
                this.sizes = sizes;
            }

            public MetadataTables Tables { get; }

            public int[] GetTableSizes() => this.sizes;

            public void SetCompressedTables( MetadataTables compressedTables ) { }

            public bool HasPdbStream => false;

            public void WritePdbMetadataStream( SegmentedBufferWriter mainWriter ) { }
        }

        // A module's unmanaged resources come from the resource section of its image (here the version information
        // the compiler puts in every assembly), and go to a .res file through 100's resource-file writer.
        [Fact]
        public void UnmanagedResourcesOfAModule()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( path ).ManifestModule;

            // Exactly one resource may have numeric type 16, and it must be named by id 1. Its raw
            // bytes must contain the VS_VERSION_INFO key in UTF-16.
            var version = Assert.Single( module.UnmanagedResources, r => r.Type.IsId && r.Type.Id == 16 );
            Assert.Equal( new UnmanagedResourceName( 1 ), version.Name );
            byte[] data = ( (RawUnmanagedResource) version ).Data;
            Assert.Contains( "VS_VERSION_INFO", System.Text.Encoding.Unicode.GetString( data ) );

            using var stream = new MemoryStream();
            // Writes all of the module's unmanaged resources into the stream in .res format.
            UnmanagedResourceFileWriter.WriteResources( module.UnmanagedResources, stream );
            byte[] file = stream.ToArray();

            // The empty header entry of a .res file (32 bytes), then the version resource: its size and type #16.
            Assert.Equal( 0, BitConverter.ToInt32( file, 0 ) );
            // Each .res entry starts with its data size and header size. The first entry has no
            // data and a 32-byte header, so the version entry starts at 32: its data size there,
            // then at 40 a 0xFFFF marker for a numeric type, and 16 at 42.
            Assert.Equal( 32, BitConverter.ToInt32( file, 4 ) );
            Assert.Equal( data.Length, BitConverter.ToInt32( file, 32 ) );
            Assert.Equal( 0xFFFF, BitConverter.ToUInt16( file, 40 ) );
            Assert.Equal( 16, BitConverter.ToUInt16( file, 42 ) );
        }

        [Fact]
        public void AFileThatIsNoImageGivesNoReader()
        {
            // The file starts with MZ as an image does and is padded with spaces, but nothing of a
            // PE structure follows; GetPeReader must return null for it rather than throw.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText( file, "MZ, but no more of an image than that." + new string( ' ', 200 ) );
                // Declared inside try, so the image is disposed at the end of that block, before
                // finally deletes the file.
                using var image = MappedFileImage.GetFileImage( file );
                Assert.Null( PeReader.GetPeReader( image ) );
            }
            finally
            {
                File.Delete( file );
            }
        }
    }
}
