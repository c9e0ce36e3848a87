/*
 * Holds a whole file as a copy in an unmanaged block allocated with AllocHGlobal, exposed through
 * BaseAddress and Size. The public constructor sizes the block from the file length and fills it
 * through repeated ReadFile calls. The internal constructor instead takes over a block the caller
 * already filled. Dispose frees the block, and Save writes its bytes out to another file, so Save
 * only works before Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    class LocalAllocFileImage : FileImage
    {

        #region File I/O Functions

        [DllImport( "kernel32.dll", SetLastError = true, CharSet = CharSet.Auto )]
        static extern IntPtr CreateFile( [MarshalAs( UnmanagedType.LPTStr )] String filename, [MarshalAs( UnmanagedType.U4 )] System.IO.FileAccess access, [MarshalAs( UnmanagedType.U4 )] System.IO.FileShare share, IntPtr securityAttributes, [MarshalAs( UnmanagedType.U4 )] System.IO.FileMode creationDisposition, [MarshalAs( UnmanagedType.U4 )] System.IO.FileAttributes flagsAndAttributes, IntPtr templateFile );

        [DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError = true )]
        static extern unsafe bool ReadFile( IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped );

        [DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError = true )]
        static extern bool CloseHandle( IntPtr hObject );

        #endregion
               
        public LocalAllocFileImage( string fileName )
        {

            FileInfo fileInfo = new FileInfo( fileName );
            // The block is sized once, from the file length, before the file is even opened. Size
            // then fixes both how many bytes are read and how many Save writes.
            this.Size = (int)fileInfo.Length;
            this.BaseAddress = Marshal.AllocHGlobal(this.Size);

            IntPtr file = CreateFile(
                fileName, 
                System.IO.FileAccess.Read, 
                System.IO.FileShare.Read, 
                IntPtr.Zero,
                System.IO.FileMode.Open, 
                System.IO.FileAttributes.Normal, 
                IntPtr.Zero
            );

            // CreateFile reports failure with INVALID_HANDLE_VALUE (-1); zero is rejected as well.
            if (file == IntPtr.Zero || file == new IntPtr( -1 ))
                throw new System.IO.IOException( string.Format( "Cannot open file '{0}': error {1}.", fileName, Marshal.GetLastWin32Error() ) );

            try
            {
                int bytesRead = 0;
                while ( true )
                {
                    int read;
                    // Each call reads into the block at offset bytesRead and asks for the
                    // remaining Size - bytesRead bytes. For a 1000-byte file, a first read of 600
                    // leaves 400 bytes requested at offset 600.
                    if (!ReadFile( file, this.BaseAddress.AddBytes( bytesRead ), this.Size - bytesRead, out read, IntPtr.Zero ))
                        throw new System.IO.IOException( string.Format( "Cannot read file '{0}': error {1}.", fileName, Marshal.GetLastWin32Error() ) );
                    // A read of zero bytes ends the loop. This happens either at end of file or
                    // once bytesRead reaches Size and the request itself shrinks to zero.
                    if ( read == 0 )
                        break;
                    bytesRead += read;
                }
            }
            finally
            {
                // The handle is closed even when a read throws.
                CloseHandle( file );
            }

        }

        /// <summary>
        /// Takes over a block the caller allocated with AllocHGlobal. Dispose frees it with
        /// FreeHGlobal, so the caller must not free it too.
        /// </summary>
        internal LocalAllocFileImage(IntPtr handle, int size)
        {
            this.BaseAddress = handle;
            this.Size = size;
        }
         

        public int Size { get; private set; }

        public override void Dispose()
        {

            // unmanaged cpde
            if (this.BaseAddress != IntPtr.Zero )
            {
                Marshal.FreeHGlobal(this.BaseAddress);
                // Zeroing the address turns a second Dispose into a no-op instead of freeing the
                // block twice.
                this.BaseAddress = IntPtr.Zero;
            }
        }

        internal unsafe void Save( string file )
        {
            using ( var target = new System.IO.FileStream( file, System.IO.FileMode.Create, System.IO.FileAccess.Write ) )
            {
                // The stream reads Size bytes straight from the unmanaged block at BaseAddress.
                using ( var source = new System.IO.UnmanagedMemoryStream( (byte*)this.BaseAddress, this.Size ) )
                {
                    source.CopyTo( target );
                }
            }
        }
    }
}
