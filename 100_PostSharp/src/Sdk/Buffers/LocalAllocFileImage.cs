/*
 * A FileImage whose bytes live in an unmanaged block from Marshal.AllocHGlobal, either left
 * unfilled at a given size or filled with a whole file. On Windows the file is read with
 * CreateFile and repeated ReadFile calls. On other platforms it is copied through a FileStream
 * into an UnmanagedMemoryStream over the block. Dispose or the finalizer frees the block,
 * DisposeWithoutFreeing releases it without freeing, and Save writes it back to disk.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary;

namespace PostSharp.Sdk.Buffers;

[Obfuscation( Exclude = true, ApplyToMembers = true )]
internal class LocalAllocFileImage : FileImage
{
    /// <summary>
    /// The handle value CreateFile returns when it fails.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new IntPtr( -1 );

    [DllImport( "kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true )]
    private static extern IntPtr CreateFile(
        [MarshalAs( UnmanagedType.LPWStr )] string filename,
        [MarshalAs( UnmanagedType.U4 )] FileAccess access,
        [MarshalAs( UnmanagedType.U4 )] FileShare share,
        IntPtr securityAttributes,
        [MarshalAs( UnmanagedType.U4 )] FileMode creationDisposition,
        [MarshalAs( UnmanagedType.U4 )] FileAttributes flagsAndAttributes,
        IntPtr templateFile );

    [DllImport( "kernel32.dll", EntryPoint = "ReadFile", CharSet = CharSet.Auto, SetLastError = true )]
    private static extern unsafe bool ReadFile( IntPtr hFile, IntPtr lpBuffer,
                                                int nNumberOfBytesToRead, out int lpNumberOfBytesRead,
                                                IntPtr lpOverlapped );

    [DllImport( "kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true )]
    static extern bool CloseHandle( IntPtr hObject );

    /// <summary>
    /// Maps the common Win32 errors to their matching .NET exceptions; any other code becomes an
    /// IOException with the message built here.
    /// </summary>
    private static Exception CreateFileException( string fileName, string operation, int win32Error )
    {
        var message = string.Format( CultureInfo.InvariantCulture, "Cannot {0} file '{1}': {2}",
            operation, fileName, new Win32Exception( win32Error ).Message );

        switch ( win32Error )
        {
            case 2: // ERROR_FILE_NOT_FOUND
                return new FileNotFoundException( message, fileName );
            case 3: // ERROR_PATH_NOT_FOUND
                return new DirectoryNotFoundException( message );
            case 5: // ERROR_ACCESS_DENIED
                return new UnauthorizedAccessException( message );
            default:
                // Builds the Win32-facility HRESULT for the error, so error 32 gives 0x80070020.
                return new IOException( message, unchecked( (int) 0x80070000 | ( win32Error & 0xFFFF ) ) );
        }
    }

    /// <summary>
    /// AllocHGlobal does not zero memory, so the buffer's contents are undefined until filled.
    /// </summary>
    public LocalAllocFileImage( int size ) : base()
    {
        this.Size = size;
        this.BaseAddress = Marshal.AllocHGlobal( size );
    }

    /// <summary>
    /// The buffer is sized from the file's length at construction; if reading fails, the block is
    /// freed before rethrowing instead of waiting for the finalizer.
    /// </summary>
    public LocalAllocFileImage( string fileName ) : this( (int) new FileInfo( fileName ).Length )
    {
        try
        {
            ReadFileContent( fileName );
        }
        catch
        {
            this.Dispose( true );
            throw;
        }
    }

    private void ReadFileContent( string fileName )
    {
        if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            {
                this.Name = fileName;

                var handle = CreateFile( fileName, FileAccess.Read, FileShare.Read, IntPtr.Zero,
                    FileMode.Open,
                    FileAttributes.Normal, IntPtr.Zero );

                // A zero handle is also treated as failure.
                if ( handle == InvalidHandleValue || handle == IntPtr.Zero )
                {
                    throw CreateFileException( fileName, "open", System.Runtime.InteropServices.Marshal.GetLastWin32Error() );
                }

                try
                {
                    int offset = 0;

                    while ( true )
                    {
                        int n;
                        // Each read targets the remaining space. Once the buffer is full a
                        // zero-byte read returns n = 0 and ends the loop; for a 10-byte file, the
                        // first read gives 10 and the second gives 0.
                        if ( !ReadFile( handle, this.BaseAddress.AddBytes( offset ), this.Size - offset, out n, IntPtr.Zero ) )
                        {
                            throw CreateFileException( fileName, "read", System.Runtime.InteropServices.Marshal.GetLastWin32Error() );
                        }

                        if ( n == 0 )
                        {
                            break;
                        }

                        offset += n;
                    }
                }
                finally
                {
                    // The handle is closed whether reading succeeds or throws.
                    CloseHandle( handle );
                }
            }
        }
        else
        {
            unsafe
            {
                // Length and capacity are both Size, so the copy starts at the block's start and
                // cannot grow past the allocated bytes.
                using ( UnmanagedMemoryStream destinationStream = new( (byte*) this.BaseAddress, this.Size, this.Size, FileAccess.ReadWrite ) )
                using ( FileStream inputStream = new( fileName, FileMode.Open, FileAccess.Read ) )
                {
                    inputStream.CopyTo( destinationStream );
                    // Unlike the Windows path, Name is set only after the copy succeeds.
                    this.Name = fileName;
                }
            }
        }
    }

    /// <summary>
    /// Gets the size of the buffer.
    /// </summary>
    public int Size { get; private set; }

    /// <summary>
    /// Releases the memory block pointed by the current object.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        // Clearing BaseAddress after freeing makes a repeated Dispose, or the finalizer after
        // Dispose, do nothing.
        if ( this.BaseAddress != IntPtr.Zero )
        {
            Marshal.FreeHGlobal( this.BaseAddress );
            this.BaseAddress = IntPtr.Zero;

            if ( disposing )
            {
                GC.SuppressFinalize( this );
            }
        }
    }

    /// <summary>
    /// Forgets the block without freeing it, so this object never releases that memory, and no
    /// finalizer runs either.
    /// </summary>
    public void DisposeWithoutFreeing()
    {
        this.BaseAddress = IntPtr.Zero;
        GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Destructor.
    /// </summary>
    ~LocalAllocFileImage()
    {
        this.Dispose( false );
    }

    /// <summary>
    /// Writes all Size bytes of the block to filePath, creating or overwriting the file.
    /// </summary>
    unsafe internal void Save( string filePath )
    {
        using var file = new FileStream( filePath, FileMode.Create, FileAccess.Write );
        using var source = new UnmanagedMemoryStream( (byte*) this.BaseAddress, this.Size );
        source.CopyTo( file );
    }
}
