using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;

/// <summary>
/// Implementation of <see cref="IService"/> that opens PE images in memory
/// and returns their base addresses.
/// </summary>
internal class FileImageRegistry : MarshalByRefObject, IService
{
    /// <summary>
    /// Images already opened by <see cref="GetBaseAddress"/>, indexed by file name.
    /// </summary>
    readonly Dictionary<string, FileImage> mappedFiles = 
        new Dictionary<string, FileImage>( StringComparer.OrdinalIgnoreCase );

    public IntPtr GetBaseAddress( string filename )
    {
        FileImage fileImage;

        lock ( this.mappedFiles )
            if ( !this.mappedFiles.TryGetValue( filename, out fileImage ) )
            {
                fileImage = FileImageLoader.OpenFile( filename, true );
                this.mappedFiles.Add( filename, fileImage );
            }

        return fileImage.BaseAddress;
    }

}
