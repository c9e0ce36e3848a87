/*
 * Allocates byte buffers, rounded up to a multiple of 64 bytes, from one private Win32 heap
 * created when the type is first used. It falls back to a pinned managed array when there is no
 * heap or an allocation returns no address, and either way callers get a NativeBuffer with a fixed
 * address. Dispose frees the heap block or unpins the array, and a finalizer does the same for
 * buffers that are never disposed. When the application domain unloads, the whole heap is
 * destroyed, and a shared flag and lock stop later frees from touching it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    internal sealed class HeapBuffer : IDisposable
    {
        /// <summary>
        /// Shared by all buffers; zero means no private heap exists, and then every buffer is
        /// managed.
        /// </summary>
        private static IntPtr heapHandle;
        private byte[] managedBuffer;
        private NativeBuffer nativeBuffer;
        /// <summary>
        /// Set before the heap is destroyed; volatile so finalizers and other threads see it
        /// without first taking the lock.
        /// </summary>
        private static volatile bool shutdown;
        private static readonly object shutdownSync = new object();
        private GCHandle managedBufferHandle;

        static HeapBuffer()
        {
            try
            {
                // We use heap because we free the buffers in a rhythm.
                // We reserve 16MB by default.
                heapHandle = Win32.HeapCreate( 0,
                    (UIntPtr) ( 1024 * 1024 * 16 ), (UIntPtr) 0 );
            }
            catch
            {
                // Silently drop the error.
            }

            // The unload handler is only attached when a heap was actually created.
            if ( heapHandle != IntPtr.Zero )
            {
                AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
            }
        }

        private static void OnDomainUnload( object sender, EventArgs e )
        {
            if ( heapHandle != IntPtr.Zero )
            {
                shutdown = true;

                // Taking the lock waits for any HeapFree already in progress to finish before the
                // heap goes away.
                lock ( shutdownSync )
                    Win32.HeapDestroy( heapHandle );

                heapHandle = IntPtr.Zero;
            }
        }

        private HeapBuffer( int size )
        {
            const uint kLargeHeapBufferAlignment = 64;
            // Example: a request for 100 bytes allocates 128, and a request for 64 allocates 64.
            int bufferSize = (int) NativeExtensions.Align( (uint) size, kLargeHeapBufferAlignment );

            if ( heapHandle != IntPtr.Zero )
            {
                // HEAP_ZERO_MEMORY makes heap blocks start zeroed, like a new managed array.
                IntPtr address = Win32.HeapAlloc( heapHandle, Win32.HEAP_ZERO_MEMORY, (UIntPtr) (uint) bufferSize );
                this.nativeBuffer = new NativeBuffer( address, bufferSize, null );
            }

            // Reached when no heap exists or HeapAlloc returned a null address.
            if ( this.nativeBuffer.IsNull )
            {
                this.managedBuffer = new byte[bufferSize];

                // Pinned so the array's address stays valid while memory is written through the
                // pointer; the handle must be freed before the array can move or be collected.
                this.managedBufferHandle = GCHandle.Alloc( this.managedBuffer, GCHandleType.Pinned );

                this.nativeBuffer = new NativeBuffer( this.managedBufferHandle.AddrOfPinnedObject(), bufferSize, null );
            }
        }

                
        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// disposing is true when called from Dispose and false when called from the finalizer;
        /// only the first case suppresses finalization.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if ( disposing )
                GC.SuppressFinalize( this );

            // If this is a zero length buffer, the address is null.
            if ( this.nativeBuffer.IsNull )
                return;

            if ( this.managedBuffer == null )
            {
                // Checked once without the lock and again inside it, because the heap may be
                // destroyed in between. After shutdown the block is left alone, since its heap no
                // longer exists.
                if ( !shutdown )
                {
                    // For unmanaged addresses, if it is not allocated by Marshal, we should use the correct de-allocator.
                    lock ( shutdownSync )
                    {
                        if ( !shutdown )
                        {
                            Win32.HeapFree( heapHandle, 0, this.nativeBuffer.Address );
                        }
                    }
                }

                // Clearing the native buffer makes a second Dispose return early at the null check
                // above.
                this.nativeBuffer = NativeBuffer.Null;
            }
            else
            {
                this.managedBufferHandle.Free();
                this.managedBuffer = null;
                this.nativeBuffer = NativeBuffer.Null;
            }
        }

        [Conditional( "ASSERT" )]
        public void AssertNotDisposed()
        {
            if ( this.IsDisposed )
                throw new ObjectDisposedException( "The buffer has already been disposed." );
        }

        /// <summary>
        /// True once Dispose has run, for heap and managed buffers alike.
        /// </summary>
        private bool IsDisposed { get { return this.managedBuffer == null && this.NativeBuffer.IsNull; } }


        public NativeBuffer NativeBuffer { get { return this.nativeBuffer; } }

        

        public static HeapBuffer GetBuffer( int size )
        {
            return new HeapBuffer( size);
        }

        ~HeapBuffer()
        {
            this.Dispose( false );
        }

        private static class Win32
        {
            #region Native methods

            public const uint HEAP_GENERATE_EXCEPTIONS = 0x00000004;
            public const uint HEAP_ZERO_MEMORY = 0x00000008;

            public const uint HEAP_NO_SERIALIZE = 0x00000001;

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern IntPtr HeapCreate( UInt32 flOptions, UIntPtr dwInitialSize, UIntPtr dwMaximumSize );

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern IntPtr HeapAlloc( IntPtr hHeap, uint dwFlags,  UIntPtr dwBytes );

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern bool HeapFree( IntPtr hHeap, uint dwFlags, IntPtr lpMem );

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern bool HeapDestroy( IntPtr hHeap );

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern bool HeapValidate( IntPtr hHeap, uint dwFlags, IntPtr lpMem );

            [DllImport( "kernel32.dll", SetLastError = true )]
            public static extern IntPtr GetProcessHeap();

            #endregion
        }
    }
}
