/*
 * Serializes work across threads or processes through a Win32 mutex whose handle sits in the
 * static Handle property, shared by every instance. Constructing an instance waits for the mutex
 * and disposing it releases it, so instances are meant for a using block. While Handle is zero,
 * neither the constructor nor Dispose does anything.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace PostSharp.Hosting.DotNet
{
    [Obfuscation( Exclude = true )]
    internal sealed class PlatformLock : CriticalFinalizerObject, IDisposable
    {
        [DllImport( "kernel32.dll", ExactSpelling = true, SetLastError = true )]
        static extern int WaitForSingleObject( [In] IntPtr hObject, int timeout );

        [DllImport( "kernel32.dll", SetLastError = true )]
        static extern bool ReleaseMutex( [In] IntPtr handle );

        [Obfuscation( Exclude = true )]
        internal static IntPtr Handle { get; set; }
        
        bool disposed;

        /// <summary>
        /// Begins a new lock.
        /// </summary>
        public PlatformLock()
        {
            if ( Handle != IntPtr.Zero )
            {
                // A timeout of -1 waits without limit. A result of 0 means the mutex was acquired,
                // and 0x80 means it was acquired after its previous owner ended without releasing
                // it; both count as success.
                int result = WaitForSingleObject( Handle, -1 );
                if ( result != 0 && result != 0x80 )
                    throw new Win32Exception( "Cannot acquire the platform lock." );
            }
        }

        private void Dispose( bool isDisposing )
        {
            if ( this.disposed )
                return;
            
            // Note: if the is an unmanaged resource, don't check 'isDisposing'. This method must be called
            // from the Dispose().            
            if ( Handle != IntPtr.Zero )
                if ( !ReleaseMutex( Handle ) && isDisposing )
                    throw new Win32Exception( "Cannot release the platform lock." );


            this.disposed = true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose( true );
            // The mutex is already released, so the finalizer must not run and release it a second
            // time.
            GC.SuppressFinalize( this );
        }

        #endregion

        ~PlatformLock()
        {
            this.Dispose( false );
        }
    }
}
