using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The host's repository of mapped file images (a service of the <c>HostServiceContainer</c>, shared with the engines
    /// of other application domains): each file is mapped once, and its base address given to every caller.
    /// </summary>
    internal sealed class MappedFileImageRepository : MarshalByRefObject
    {
        private readonly Dictionary<string, FileImage> mappedFiles = new Dictionary<string, FileImage>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the base address of the image of a file, mapping the file the first time.
        /// </summary>
        public IntPtr GetBaseAddress( string fileName )
        {
            lock ( this.mappedFiles )
            {
                if ( !this.mappedFiles.TryGetValue( fileName, out FileImage fileImage ) )
                {
                    fileImage = MappedFileImage.GetFileImage( fileName );
                    this.mappedFiles.Add( fileName, fileImage );
                }

                return fileImage.BaseAddress;
            }
        }
    }
}
