using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// A <see cref="FileImage"/> over a read-only memory-mapped view of a whole file (file layout, not the loader's
    /// layout), so that large assemblies are read without copying them.
    /// </summary>
    internal sealed unsafe class MappedFileImage : FileImage
    {
        private MemoryMappedFile file;
        private MemoryMappedViewAccessor view;

        private MappedFileImage( string fileName, long size )
        {
            this.Name = fileName;
            this.Size = size;
            this.file = MemoryMappedFile.CreateFromFile( fileName, FileMode.Open, null, 0, MemoryMappedFileAccess.Read );
            this.view = this.file.CreateViewAccessor( 0, size, MemoryMappedFileAccess.Read );

            byte* pointer = null;
            this.view.SafeMemoryMappedViewHandle.AcquirePointer( ref pointer );
            this.BaseAddress = (IntPtr) ( pointer + this.view.PointerOffset );
            this.IsMapped = true;
        }

        /// <summary>
        /// Gets the size of the file in bytes.
        /// </summary>
        public long Size { get; }

        /// <summary>
        /// Maps a file; an empty file, which cannot be mapped, is read into memory instead.
        /// </summary>
        public static FileImage GetFileImage( string fileName )
        {
            long size = new FileInfo( fileName ).Length;
            if ( size == 0 )
            {
                return new ManagedMemoryFileImage( Array.Empty<byte>(), fileName );
            }

            return new MappedFileImage( fileName, size );
        }

        protected override void Dispose( bool disposing )
        {
            if ( this.view != null )
            {
                this.view.SafeMemoryMappedViewHandle.ReleasePointer();
                this.view.Dispose();
                this.file.Dispose();
                this.view = null;
                this.file = null;
                this.BaseAddress = IntPtr.Zero;
            }
        }
    }
}
