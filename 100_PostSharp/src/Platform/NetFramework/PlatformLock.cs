/*
 * Acts as a scoped cross-process lock: creating an instance blocks on the Windows mutex whose
 * handle is held in the static Handle, and disposing it releases that mutex. Every instance shares
 * Handle, and a zero Handle skips both the wait and the release. Win32 only lets the owning thread
 * release a mutex, so create and dispose on one thread.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Reflection;
using System.ComponentModel;

namespace PostSharp.Platform.NetFramework;

[Obfuscation( Exclude = true )]
internal sealed class PlatformLock : CriticalFinalizerObject, IDisposable
{
    [DllImport( "kernel32.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "WaitForSingleObject" )]
    private static extern int WaitForSingleObject( nint handle, int milliseconds );

    [DllImport( "kernel32.dll", SetLastError = true, EntryPoint = "ReleaseMutex" )]
    private static extern bool ReleaseMutex( nint hMutex );

    /// <summary>
    /// Makes release happen at most once per instance, whether from Dispose or the finalizer.
    /// </summary>
    private bool disposed;

    [Obfuscation( Exclude = true )]
    internal static nint Handle { get; set; }

    public PlatformLock()
    {
        if ( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            throw new PlatformNotSupportedException();
        }

        // Waits with no timeout. An abandoned mutex (0x80) is acquired too; any other result
        // than zero throws.
        if ( Handle != 0 )
        {
            int result = WaitForSingleObject( Handle, -1 );
            if ( result != 0 && result != 0x80 )
            {
                throw new Win32Exception( "Cannot acquire the platform lock." );
            }
        }
    }

    private void DisposeImpl( bool disposing )
    {
        if ( this.disposed ) return;

        if ( Handle != 0 )
        {
            var released = ReleaseMutex( Handle );
            // Only an explicit Dispose throws on a failed release; from the finalizer the failure
            // is ignored.
            if ( !released && disposing )
            {
                throw new Win32Exception( "Cannot release the platform lock." );
            }
        }

        this.disposed = true;
    }

    public void Dispose()
    {
        this.DisposeImpl( true );
        // Skips finalization once the mutex has been released.
        GC.SuppressFinalize( this );
    }

    ~PlatformLock()
    {
        this.DisposeImpl( false );
    }
}
