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

        private MappedFileImage( string fileName, FileStream stream )
        {
            this.Name = fileName;
            this.Size = stream.Length;
            this.file = MemoryMappedFile.CreateFromFile( stream, null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, false );
            this.view = this.file.CreateViewAccessor( 0, this.Size, MemoryMappedFileAccess.Read );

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
            // The length of the opened stream, not of the path: a symbolic link has a length of its own.
            var stream = new FileStream( fileName, FileMode.Open, FileAccess.Read, FileShare.Read );
            if ( stream.Length == 0 )
            {
                stream.Dispose();
                return new ManagedMemoryFileImage( Array.Empty<byte>(), fileName );
            }

            try
            {
                return new MappedFileImage( fileName, stream );
            }
            catch
            {
                stream.Dispose();
                throw;
            }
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
