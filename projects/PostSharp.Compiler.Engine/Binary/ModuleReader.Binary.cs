using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The engine's own view of the module's image, for 100's callers that read raw structures (the portable PDB
    /// reader, the debug-file service): the PE reader and the metadata tables, over an unmanaged copy of the image.
    /// </summary>
    public sealed partial class ModuleReader
    {
        private LocalAllocFileImage binaryImage;
        private PeReader binaryPeReader;
        private MetadataTables metadataTables;

        /// <summary>
        /// Gets the engine's PE reader of the module's image.
        /// </summary>
        internal PeReader PeReader
        {
            get
            {
                if ( this.binaryPeReader == null )
                {
                    var fileImage = new LocalAllocFileImage( this.image.Length );
                    Marshal.Copy( this.image, 0, fileImage.BaseAddress, this.image.Length );
                    this.binaryImage = fileImage;
                    this.binaryPeReader = PeReader.GetPeReader( fileImage )
                                          ?? throw new BadImageFormatException( $"The file '{this.module.FileName}' is no managed image." );
                }

                return this.binaryPeReader;
            }
        }

        /// <summary>
        /// Gets the raw metadata tables of the module's image.
        /// </summary>
        internal MetadataTables MetadataTables => this.metadataTables ??= MetadataTables.GetInstance( this.PeReader.MetadataReader );
    }
}
