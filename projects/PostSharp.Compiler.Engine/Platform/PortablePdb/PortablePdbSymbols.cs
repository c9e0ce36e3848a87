using System;
using System.IO;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Platform.PortablePdb
{
    /// <summary>
    /// Opens the portable PDB of a module the way 100's <c>DotNetDebugFileService.GetDebugReader</c> does: the file
    /// beside the module (<c>Foo.dll</c> gives <c>Foo.pdb</c>), else the PDB embedded in the image; a file that cannot be
    /// read is a warning (PS0134, PS0259) and the module is read without symbols. That file stays out of the build: its
    /// other branch opens Windows PDBs through the native reader of <c>Platform/WindowsPdb</c>; here a Windows PDB is
    /// passed over.
    /// </summary>
    internal static class PortablePdbSymbols
    {
        public static IDebugReader GetDebugReader( ModuleDeclaration module )
        {
            ModuleReader moduleReader = module.ModuleReader;
            if ( moduleReader == null || string.IsNullOrEmpty( module.FileName ) )
                return null;

            string pdbPath = Path.ChangeExtension( module.FileName, "pdb" );
            byte[] bytes;

            try
            {
                if ( File.Exists( pdbPath ) )
                {
                    CoreTrace.ModuleReader?.WriteLine( "Opening the PDB file '{0}'.", pdbPath );
                    bytes = File.ReadAllBytes( pdbPath );

                    if ( bytes.Length < 4 || Encoding.ASCII.GetString( bytes, 0, 4 ) != "BSJB" )
                    {
                        CoreTrace.ModuleReader?.WriteLine( "'{0}' is not a portable PDB.", pdbPath );
                        return null;
                    }
                }
                else
                {
                    bytes = moduleReader.PeReader.GetEmbeddedPdbBytes();
                    if ( bytes == null )
                    {
                        CoreTrace.ModuleReader?.WriteLine( "No pdb file." );
                        return null;
                    }

                    pdbPath = $"pdb embedded in {module.FileName}";
                }

                using ( FileImage image = new ManagedMemoryFileImage( bytes, pdbPath ) )
                {
                    MetadataReader pdbMetadataReader = new MetadataReader();
                    if ( !pdbMetadataReader.Initialize( image.BaseAddress, image ) )
                    {
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0259", pdbPath );
                        return null;
                    }

                    return PortablePdbReader.GetFileReader( pdbMetadataReader, module, moduleReader.PeReader.DebugDirectories );
                }
            }
            catch ( Exception e ) when ( e is IOException || e is BadImageFormatException || e is InvalidOperationException || e is UnauthorizedAccessException )
            {
                CoreTrace.ModuleReader?.WriteLine( e.ToString() );
                CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0134", pdbPath, e.Message );
                return null;
            }
        }
    }
}
