using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Big buffer (allocated from the system heap or GC heap) that is then split into
    /// smaller buffers, which are in turn allocated to smaller buffers.
    /// </summary>
    sealed class HeapBuffer : IDisposable
    {
        #region Win32 Functions

        static class Win32 
        {
            /// <summary>
            /// Raises exceptions instead of returning null on failure.
            /// </summary>
            public const uint HEAP_GENERATE_EXCEPTIONS = 0x00000004,
                /// <summary>
                /// Zeroes the memory buffer.
                /// </summary>
                HEAP_ZERO_MEMORY = 0x00000008,
                /// <summary>
                /// Disables locking of the heap.
                /// </summary>
                HEAP_NO_SERIALIZE = 0x00000001;

            [DllImport( "kernel32.dll", SetLastError=true )]
            public static extern IntPtr HeapCreate(uint flOptions, UIntPtr dwInitialSize, UIntPtr dwMaximumSize);


            [DllImport ("kernel32.dll",  SetLastError=true)]
            public static extern IntPtr HeapAlloc( IntPtr hHeap, uint dwFlags, UIntPtr dwBytes);

            [DllImport ("kernel32.dll",  SetLastError=true)]
            public static extern bool HeapFree(IntPtr hHeap,uint dwFlags, IntPtr lpMem);

            [DllImport ("kernel32.dll",  SetLastError=true)]
            public static extern bool HeapDestroy(IntPtr hHeap);

            [DllImport ("kernel32.dll",  SetLastError=true)]
            public static extern bool HeapValidate(IntPtr hHeap, uint dwFlags, IntPtr lpMem);
            
            [DllImport ("kernel32.dll",  SetLastError=true)]
            public static extern IntPtr GetProcessHeap();
        }
        #endregion

        #region Registry

        private static IntPtr heapHandle;
        private static readonly SimpleLinkedListNode<HeapBuffer>[] buffers = new SimpleLinkedListNode<HeapBuffer>[5];
        
        static HeapBuffer()
        {
            // Allocate the heap.
            try
            {
                HeapBuffer.heapHandle = HeapBuffer.Win32.HeapCreate( 0, (UIntPtr) ( 16 << 20 ), (UIntPtr) 0 );
            }
            catch
            {
            }

            // It the heap fails to be initialized, forget it.
            if ( heapHandle != IntPtr.Zero)
            {
                // Setup event to release memory when domain terminates.
                AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
            }
        }

        private static void OnDomainUnload ( object sender, EventArgs e )
        {
            if ( heapHandle != IntPtr.Zero )
            {
                HeapBuffer.Win32.HeapDestroy( heapHandle );
                heapHandle = IntPtr.Zero;
            }
        }

        #endregion

        private HeapBuffer( PooledBufferSize sizeEnum, int sizeInt)
        {
            // If the size is enumerated, translate it to an integer.
            if ( sizeEnum != PooledBufferSize.NotPooled )
            {
                sizeInt = TranslateSizeEnum( sizeEnum );
            }

            // Try to use the heap.
            if ( HeapBuffer.heapHandle != IntPtr.Zero )
            {
              this.nativeBuffer = new NativeBuffer(
                    HeapBuffer.Win32.HeapAlloc( HeapBuffer.heapHandle,
                    HeapBuffer.Win32.HEAP_ZERO_MEMORY,
                    (UIntPtr) (ulong)sizeInt ), sizeInt);
            }

            if ( this.NativeBuffer.IsNull)
            {
                // If we were unable to allocate from the native heap, fallback on managed code.
                this.managedBuffer = new byte[sizeInt];
                managedBufferHandle = GCHandle.Alloc( managedBuffer, GCHandleType.Pinned );
              this.nativeBuffer = new NativeBuffer( managedBufferHandle.AddrOfPinnedObject(), sizeInt);
            }

            this.size = sizeEnum;
        }

        /// <summary>
        /// Maps a <see cref="PooledBufferSize"/>.
        /// </summary>
        /// <param name="size">Enumerated buffer size.</param>
        /// <returns>Real size corresponding to the <paramref name="size"/>.</returns>
        private static int TranslateSizeEnum( PooledBufferSize size )
        {
            switch ( size )
            {
                case PooledBufferSize.Pooled256K:
                    return 256 << 10;

                case PooledBufferSize.Pooled2K:
                    return 2 << 10;

                case PooledBufferSize.Pooled64K:
                    return 64 << 10;

                case PooledBufferSize.Pooled8K:
                    return 8 << 10;

                case PooledBufferSize.Pooled1M:
                    return 1 << 20;

                default:
                    throw new ArgumentOutOfRangeException("size");
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the current buffer and puts it back into the pool.
        /// </summary>
        public void Dispose()
        {
            if (this.managedBuffer != null && this.size != PooledBufferSize.NotPooled)
            {
                // Reallocate the managed buffer pinned as weak handle.
                this.managedBufferHandle.Free();
                this.managedBufferHandle = GCHandle.Alloc( managedBuffer, GCHandleType.Weak );
                this.managedBuffer = null;
                this.nativeBuffer = NativeBuffer.Null;

                // Enable back this pooled buffer.
                lock (buffers)
                {
                    SimpleLinkedListNode<HeapBuffer> newNode = new SimpleLinkedListNode<HeapBuffer>( this, buffers[ (int) this.size ] );
                    buffers[ (int) this.size ] = newNode;
                }
            }
            else if (this.managedBuffer != null)
            {
                // Unpooled managed buffer: release the pinned handle.
                this.managedBufferHandle.Free();
                this.managedBuffer = null;
                this.nativeBuffer = NativeBuffer.Null;
            }
            else if (!this.nativeBuffer.IsNull && heapHandle != IntPtr.Zero)
            {
                // Buffer allocated from the native heap: return it to the heap.
                unsafe
                {
                    HeapBuffer.Win32.HeapFree( heapHandle, 0, (IntPtr) this.nativeBuffer.Address );
                }
                this.nativeBuffer = NativeBuffer.Null;
            }
        }

        /// <summary>
        /// Conditional compiled method reserved for checking that the current <see cref="HeapBuffer"/>
        /// object has not been disposed.
        /// </summary>
        [Conditional("ASSERT")]
        public void AssertNotDisposed()
        {
        }

        /// <summary>
        /// Gets a value indicating whether the current <see cref="HeapBuffer"/> object
        /// is disposed.
        /// </summary>
        private bool IsDisposed { get { return this.managedBuffer == null && this.NativeBuffer.IsNull; } }
        #endregion

        #region NativeBuffer
        /// <summary>
        /// Gets a "<see cref="NativeBuffer"/> handle" on the current buffer.
        /// </summary>
        public NativeBuffer NativeBuffer
        {
            get { return this.nativeBuffer; }
        }
        #endregion

        #region Fields
        private byte[] managedBuffer;
        private NativeBuffer nativeBuffer;
        private GCHandle managedBufferHandle;
        private readonly PooledBufferSize size;


        #endregion

        #region Static API

        public static HeapBuffer GetBuffer( int size )
        {
            if (size >= 16 << 10)
            {
                PooledBufferSize pooledSize;

                if ( size <= 2048 )
                {
                    pooledSize = PooledBufferSize.Pooled2K;
                }
                else if ( size < 8192 )
                {
                    pooledSize = PooledBufferSize.Pooled8K;
                }
                else if ( size < 65536 )
                {
                    pooledSize = PooledBufferSize.Pooled64K;
                }
                else if ( size < 262144 )
                {
                    pooledSize = PooledBufferSize.Pooled256K;
                }
                else if ( size < 1024 * 1024 )
                {
                    pooledSize = PooledBufferSize.Pooled1M;
                }
                else
                {
                    return new HeapBuffer( PooledBufferSize.NotPooled, size );
                }

                return GetBuffer( pooledSize );
            }
            else
            {
                return new HeapBuffer( PooledBufferSize.NotPooled, size );
            }
        }

        private static HeapBuffer GetBuffer( PooledBufferSize size )
        {
            HeapBuffer bufferResult = null;

            // Find a candidate buffer.
            lock (buffers)
            {
                for (SimpleLinkedListNode<HeapBuffer> node = buffers[(int)size];
                    node != null; node = node.Next)
                {
                    if (node.Value.Ressurect())
                    {
                        buffers[(int)size] = node.Next;
                        bufferResult = node.Value;
                        break;
                    }
                }
            }

            // When a pooled buffer is found, reset its content.
            if (bufferResult != null)
            {
                NativeBuffer result = bufferResult.NativeBuffer;
                unsafe
                {
                    BufferUtilities.ZeroMemory( (byte*) result.Address,
                        bufferResult.NativeBuffer.Length );
                }
                return bufferResult;
            }
            else
            
            {
                // No candidate however was found. We need to create a new instance.
                return new HeapBuffer( size, -1);
            }
        }

        private bool Ressurect()
        {
            if ( !this.NativeBuffer.IsNull )
                return true;
            else
            {
                this.managedBuffer = (byte[]) this.managedBufferHandle.Target;

                if ( this.managedBuffer == null )
                    return false;

                this.managedBufferHandle.Free();
                this.managedBufferHandle = GCHandle.Alloc( this.managedBuffer, GCHandleType.Pinned );
                this.nativeBuffer = new NativeBuffer( this.managedBufferHandle.AddrOfPinnedObject(),
                    this.managedBuffer.Length );

                return true;
            }
        }

        #endregion

      
    }


}
