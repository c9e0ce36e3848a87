using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform.PortablePdb;
using PostSharp.Platform.WindowsPdb;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System;
using System.IO;

namespace PostSharp.Platform.NetFramework;

/// <summary>
/// Chooses a debug symbol reader for a module: a Windows PDB, a Portable PDB file, or a Portable
/// PDB embedded in the assembly. Returns null when no symbols can be read.
/// </summary>
internal static class DotNetDebugFileService
{
    public static IDebugReader GetDebugReader( ModuleDeclaration module, string pdbPath = null )
    {
        var moduleReader = module.ModuleReader;

        // A module without a module reader has no image to locate symbols from, so it gets no
        // debug reader.
        if ( moduleReader == null )
        {
            return null;
        }

        // With no explicit path, the symbols are looked for beside the module. For example,
        // "bin\Foo.dll" gives "bin\Foo.pdb". An explicit path skips the existence check, so a
        // missing file ends in warning PS0134.
        if ( pdbPath == null )
        {
            var moduleLocation = moduleReader.ModuleLocation;
            pdbPath = Path.ChangeExtension( moduleLocation, "pdb" );

            if ( !File.Exists( pdbPath ) )
            {
                // No PDB file next to the assembly. Check whether the assembly contains an embedded PDB. 
                var embeddedPdbBytes = moduleReader.PeReader.GetEmbeddedPdbBytes();
                // Null means the image has no embedded symbols either, and the module is then read
                // without debug information.
                if ( embeddedPdbBytes != null )
                {
                    CoreTrace.ModuleReader?.WriteLine( "Opening embedded pdb file.", pdbPath );
                    using ( FileImage ms = new ManagedMemoryFileImage( embeddedPdbBytes ) )
                    {
                        return GetPortablePdbReader( module, $"pdb embedded in {module.FileName}", ms );
                    }
                }
                else
                {
                    CoreTrace.ModuleReader?.WriteLine( "No pdb file.", pdbPath );

                    return null;
                }
            }
        }

        try
        {
            CoreTrace.ModuleReader?.WriteLine( "Opening the PDB file '{0}'.", pdbPath );

            using ( FileStream fileStream = File.OpenRead( pdbPath ) )
            {
                // The first stream is only used to detect the format. The Windows reader gets a
                // second stream opened from the start of the file.
                if ( PdbReader.IsWindowsPdb( fileStream ) )
                {
                    using ( FileStream fileStream2 = File.OpenRead( pdbPath ) )
                    {
                        return new PdbReader( module, fileStream2, module );
                    }
                }
                else
                {
                    using ( FileImage fileImage = new LocalAllocFileImage( pdbPath ) )
                    {
                        return GetPortablePdbReader( module, pdbPath, fileImage );
                    }
                }
            }
        }
        catch ( Exception e )
        {
            // Any failure while opening becomes warning PS0134 and a null reader, so unreadable
            // symbols do not stop the module from being processed.
            CoreTrace.ModuleReader?.WriteLine( e.ToString() );
            CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0134", pdbPath, e.Message );

            return null;
        }
    }

    /// <summary>
    /// Gets a Portable PDB reader given a file image.
    /// </summary>
    /// <param name="module">The PostSharp module declaration.</param>
    /// <param name="pdbPath">The path to the PDB file if it exists.</param>
    /// <param name="image">A file image of the PDB file itself, either read from the file or from an assembly.</param>
    /// <returns>A PDB reader.</returns>
    private static IDebugReader GetPortablePdbReader( ModuleDeclaration module, string pdbPath, FileImage image )
    {
        MetadataReader pdbMetadataReader = new MetadataReader();

        // Metadata that cannot be parsed is reported as warning PS0259 and yields no reader
        // instead of an exception.
        if ( !pdbMetadataReader.Initialize( image.BaseAddress, image ) )
        {
            CoreMessageSource.Instance.Write(
                MessageLocation.Unknown,
                SeverityType.Warning,
                "PS0259",
                pdbPath );

            return null;
        }

        // Assuming the PDB file is paired with the assembly file, find the debug-directory entry related to this PDB file.
        var debugDirectories = module.ModuleReader.PeReader.DebugDirectories;

        // The module's debug directories are passed so the reader can pair this PDB with the
        // assembly.
        return PortablePdbReader.GetFileReader( pdbMetadataReader, module, debugDirectories );
    }
}
