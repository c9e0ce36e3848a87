/*
 * Wraps a Windows named pipe handle as a .NET Stream, calling kernel32 through P/Invoke and doing
 * reads and writes as overlapped I/O. A client opens an existing pipe through the public
 * constructors, which call Open: it waits with WaitNamedPipe and then calls CreateFile. A server
 * creates the pipe with Create and then polls IsConnected. Read and Write both reuse one unmanaged
 * OVERLAPPED block and one completion event, so calls on one instance must not overlap. Each waits
 * on that event and on the abort event, bounded by Timeout. GetState and the State constructor let
 * a second instance wrap the same handle, and _handleOwned decides whether Close closes it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Tells the runtime to skip its security stack walk on every call to the kernel32 imports
    /// declared below.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public class PipeStream : Stream
    {
        private const int ERROR_IO_PENDING = 0x03E5;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const int INVALID_HANDLE_VALUE = -1;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint PIPE_ACCESS_OUTBOUND = 0x00000002;
        private const uint PIPE_ACCESS_INBOUND = 0x00000001;
        private const uint PIPE_WAIT = 0x00000000;
        private const uint PIPE_TYPE_BYTE = 0x00000000;
        private const uint PIPE_UNLIMITED_INSTANCES = 255;
        private const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;
        private const int ERROR_PIPE_CONNECTED = 535;

        /// <summary>
        /// Signaled by Abort and waited on next to the completion event in Read and Write. As a
        /// manual-reset event that nothing resets, it stays set once Abort is called.
        /// </summary>
        private ManualResetEvent abortEvent;
        /// <summary>
        /// IntPtr.Zero means the stream is closed; Flush, Read and Write throw
        /// ObjectDisposedException on it.
        /// </summary>
        private IntPtr _handle;
        private FileAccess _mode;
        private readonly PeerType _peerType;
        /// <summary>
        /// Points to unmanaged memory from AllocHGlobal, so its address cannot move while the
        /// kernel writes into it during a pending operation. CleanUp frees it.
        /// </summary>
        private IntPtr _overlapped;
        private readonly string _name;
        /// <summary>
        /// When false, Close clears the handle without closing it, so another instance holding the
        /// same handle keeps it usable.
        /// </summary>
        private bool _handleOwned = true;
        /// <summary>
        /// Its native handle is placed in the OVERLAPPED EventHandle field, and the kernel signals
        /// it when a pending read or write completes.
        /// </summary>
        private AutoResetEvent _overlappedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds passed to WaitHandle.WaitAny; -1 waits without limit.
        /// </summary>
        private int timeout = -1;

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, out uint lpNumberOfBytesTransferred, bool bWait);

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool WaitNamedPipe(string lpNamedPipeName, int nTimeOut);

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr CreateFile(
            string lpFileName,
            [MarshalAs( UnmanagedType.U4 )] uint dwDesiredAccess,
            [MarshalAs( UnmanagedType.U4 )] uint dwShareMode,
            IntPtr lpSecurityAttributes,
            [MarshalAs( UnmanagedType.U4 )] uint dwCreationDisposition,
            [MarshalAs( UnmanagedType.U4 )] uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr CreateNamedPipe(
            string lpName,
            uint dwOpenMode,
            uint dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            IntPtr pipeSecurityDescriptor);

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool DisconnectNamedPipe(
            IntPtr hHandle);

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool ConnectNamedPipe(
            IntPtr hHandle,
            IntPtr lpOverlapped // [In, Out] LPOVERLAPPED lpOverlapped
            );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool PeekNamedPipe(
            IntPtr handle,
            IntPtr buffer,
            uint nBufferSize,
            ref uint bytesRead,
            ref uint bytesAvail,
            ref uint bytesLeftThisMessage);

        [DllImport( "kernel32", SetLastError = true )]
        private static extern unsafe bool ReadFile(
            IntPtr handle,
            IntPtr buffer,
            uint toRead,
            ref uint read,
            System.IntPtr lpOverLapped);

        [DllImport( "kernel32", SetLastError = true )]
        private static extern unsafe bool WriteFile(
            IntPtr handle,
            IntPtr buffer,
            uint count,
            ref uint written,
            IntPtr lpOverlapped);

        [DllImport( "kernel32", SetLastError = true )]
        private static extern unsafe bool CloseHandle(
            IntPtr handle);

        [DllImport( "kernel32", SetLastError = true )]
        private static extern unsafe bool FlushFileBuffers(
            IntPtr handle);

        [DllImport( "kernel32", SetLastError = true )]
        private static extern unsafe bool CancelIo(
            IntPtr hFile);

        public enum PeerType
        {
            Client = 0,
            Server = 1
        }

        public enum ServerMode
        {
            InboundOnly = 1,
            OutboundOnly = 2,
            Bidirectional = 3,
        }

        /// <summary>
        /// Governs how long Read and Write wait for a pending operation; ReadTimeout and
        /// WriteTimeout below only throw, so this is the setting that takes effect.
        /// </summary>
        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Set only from a State snapshot and cleared by Disconnect; IsConnected queries the pipe
        /// itself and does not update it.
        /// </summary>
        public bool HasClient { get; private set; }

        /// <summary>
        /// Frees only the OVERLAPPED memory and the event through CleanUp; it never calls
        /// CloseHandle.
        /// </summary>
        ~PipeStream()
        {
            this.CleanUp();
        }

        /// <summary>
        /// Read then returns 0 from a pending wait and Write throws "Operation aborted.". Because
        /// the event is never reset, later pending operations on this instance end the same way.
        /// </summary>
        public void Abort()
        {
            this.abortEvent.Set();
        }

        /// <summary>
        /// Called before every ReadFile and WriteFile so that no status or offset left from the
        /// previous operation is reused, and so the completion event is attached to the block the
        /// kernel will signal.
        /// </summary>
        private unsafe void ResetOverlapped()
        {
            var overlapped = (NativeOverlapped*)(void*)this._overlapped;
            overlapped->InternalHigh = IntPtr.Zero;
            overlapped->InternalLow = IntPtr.Zero;
            overlapped->OffsetHigh = 0;
            overlapped->OffsetLow = 0;
            overlapped->EventHandle = this._overlappedEvent.SafeWaitHandle.DangerousGetHandle();
        }

        /// <summary>
        /// Server-side instance used only by Create, which assigns the handle and maps the mode
        /// after construction; _mode stays 0 until then.
        /// </summary>
        private PipeStream( string name )
        {
            this._name = name;
            this._handle = IntPtr.Zero;
            this._mode = 0;
            this._peerType = PeerType.Server;
            this.Initialize();
        }

        /// <summary>
        /// Must run before any Read or Write, because ResetOverlapped dereferences _overlapped.
        /// Every constructor calls it.
        /// </summary>
        private void Initialize()
        {
            var overlappedSize = System.Runtime.InteropServices.Marshal.SizeOf( typeof( NativeOverlapped ) );
            this._overlapped = Marshal.AllocHGlobal(overlappedSize);

            this.abortEvent = new ManualResetEvent(false);

            this.ResetOverlapped();
        }

        /// <summary>
        /// A wait of -1 means Open computes no deadline and keeps retrying until the pipe appears.
        /// </summary>
        public PipeStream( string pipename, FileAccess mode ) : this(pipename, mode, -1)
        {
        }

        /// <summary>
        /// Opens the pipe at once, so a missing pipe or timeout surfaces as an exception from the
        /// constructor.
        /// </summary>
        public PipeStream( string pipename, FileAccess mode, int wait )
        {
            this._handle = IntPtr.Zero;
            this._peerType = PeerType.Client;
            this._name = pipename;

            this.Initialize();
            this.Open(pipename, mode, wait);
        }

        /// <summary>
        /// Wraps an already open handle from GetState without opening anything; _name is not set on
        /// this path.
        /// </summary>
        public PipeStream( State state, bool handleOwned )
        {
            this._handle = state.Handle;
            this._mode = state.Mode;
            this._peerType = state.PeerType;
            this.HasClient = state.HasClient;
            this._handleOwned = handleOwned;

            this.Initialize();
        }

        /// <summary>
        /// Snapshot of everything needed to rebuild a stream on an existing handle. Pair it with
        /// ReleaseOwnership on the source so that only one instance closes the handle.
        /// </summary>
        [Serializable]
        public class State
        {
            public State( IntPtr handle, PeerType peerType, FileAccess mode, bool hasClient )
            {
                this.Handle = handle;
                this.PeerType = peerType;
                this.Mode = mode;
                this.HasClient = hasClient;
            }

            public IntPtr Handle { get; private set; }

            public PeerType PeerType { get; private set; }

            public FileAccess Mode { get; private set; }

            public bool HasClient { get; private set; }
        }

        /// <summary>
        /// Loops in two levels. The inner loop retries WaitNamedPipe every 10 ms while it fails
        /// with error 2, up to the deadline. The outer loop retries CreateFile while it fails with
        /// error 231. With waitTimeout 500 and no server yet, WaitNamedPipe fails, sleeps and
        /// retries for about half a second, then throws TimeoutException with error 2.
        /// </summary>
        public void Open( string pipename, FileAccess mode, int waitTimeout )
        {
            IntPtr pipeHandle;
            do
            {
                // Recomputed on each pass of the outer loop, so a CreateFile retry starts a fresh
                // deadline rather than sharing the first one.
                var endTime = waitTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(waitTimeout);
                var error = 2u; // ERROR_FILE_NOT_FOUND
                while (error == 2u && DateTime.Now < endTime)
                {
                    // Receives waitTimeout too; -1 has the same bits as NMPWAIT_WAIT_FOREVER when
                    // passed as a native unsigned value.
                    if (!WaitNamedPipe(pipename, waitTimeout))
                    {
                        error = (uint)Marshal.GetLastWin32Error();
                        if (error != 2u)
                        {
                            break;
                        }

                        Thread.Sleep(10);
                    }
                    else
                    {
                        error = 0u;
                    }
                }

                // error is 0 only after WaitNamedPipe succeeded; an expired deadline or any other
                // Win32 error ends here.
                if (error != 0u)
                {
                    throw new TimeoutException( $"Timeout when waiting for pipe '{pipename}'. Timeout was set to {waitTimeout} ms. Error: {error}." );
                }

                // Maps FileAccess flags to native rights: Read gives GENERIC_READ, Write gives
                // GENERIC_WRITE, and ReadWrite gives both.
                var nativeAccess = 0u;

                if ((mode & FileAccess.Read) > 0)
                {
                    nativeAccess |= GENERIC_READ;
                }

                if ((mode & FileAccess.Write) > 0)
                {
                    nativeAccess |= GENERIC_WRITE;
                }

                // Uses share mode 0 and OPEN_EXISTING. FILE_FLAG_OVERLAPPED is required for the
                // overlapped ReadFile and WriteFile calls later to return ERROR_IO_PENDING instead
                // of blocking.
                pipeHandle = CreateFile(pipename, nativeAccess, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (pipeHandle.ToInt32() != INVALID_HANDLE_VALUE)
                {
                    break;
                }

                var error2 = Marshal.GetLastWin32Error();

                // Error 231 falls through to the loop condition and the whole wait-and-open
                // sequence runs again; every other error throws PipeException.
                if (error2 != 231)
                {
                    throw new PipeException( error2, $"PipeStream.Open failed, win32 error code {error2}, pipename '{pipename}'." );
                }
            }
            while (pipeHandle.ToInt32() == INVALID_HANDLE_VALUE);

            // Fields are assigned only after a valid handle is obtained, so a failed Open leaves
            // the previous values in place.
            this._mode = mode;
            this._handle = pipeHandle;
        }

        /// <summary>
        /// ServerMode values line up with PIPE_ACCESS_INBOUND (1), PIPE_ACCESS_OUTBOUND (2) and
        /// both together (3), so the enum is ORed directly with FILE_FLAG_OVERLAPPED. The pipe is
        /// byte mode with blocking wait, unlimited instances and 8192-byte buffers. The returned
        /// stream has no client yet.
        /// </summary>
        public static PipeStream Create( string pipeName, ServerMode mode )
        {
            var name = pipeName;

            // Create the named pipe
            var pipeHandle = CreateNamedPipe(name, ((uint)mode) | FILE_FLAG_OVERLAPPED, PIPE_WAIT, PIPE_UNLIMITED_INSTANCES,
                                             8192, 8192, NMPWAIT_WAIT_FOREVER, IntPtr.Zero);
            if (pipeHandle.ToInt32() == INVALID_HANDLE_VALUE)
            {
                throw new PipeException("Error creating named pipe " + name + " . Internal error: " + Marshal.GetLastWin32Error().ToString());
            }

            var stream = new PipeStream(pipeName);
            stream._handle = pipeHandle;
            // Maps the server mode back to FileAccess so that CanRead and CanWrite work. A value
            // outside the enum leaves _mode at 0, and both then report false.
            switch (mode)
            {
                case ServerMode.InboundOnly:
                    stream._mode = FileAccess.Read;
                    break;
                case ServerMode.OutboundOnly:
                    stream._mode = FileAccess.Write;
                    break;
                case ServerMode.Bidirectional:
                    stream._mode = FileAccess.ReadWrite;
                    break;
            }

            return stream;
        }

        /// <summary>
        /// Forces the connected client off the pipe so the same server handle can accept another
        /// client through IsConnected.
        /// </summary>
        public void Disconnect()
        {
            this.HasClient = false;
            if (this._peerType != PeerType.Server)
            {
                throw new PipeException("Disconnect() is only for server-side streams");
            }
            DisconnectNamedPipe(this._handle);
        }

        /// <summary>
        /// Each call tries ConnectNamedPipe again rather than reading a cached flag. It returns
        /// true on success or on ERROR_PIPE_CONNECTED, which covers a client that connected before
        /// the call; any other failure gives false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (this._peerType != PeerType.Server)
                {
                    throw new PipeException("IsConnected() is only for server-side streams");
                }
                // Wait for the client to connect to the pipe. This would return ERROR_PIPE_CONNECTED if a client is
                // currently connected. If it returned true, the named pipe has been opened by a client.
                if (!ConnectNamedPipe(this._handle, IntPtr.Zero))
                {
                    if (Marshal.GetLastWin32Error() == ERROR_PIPE_CONNECTED)
                    {
                        return true;
                    }
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Peeks with a zero-length buffer only to learn how many bytes are queued. A failed peek
        /// returns false rather than throwing.
        /// </summary>
        public bool DataAvailable
        {
            get
            {
                uint bytesAvailable = 0;
                uint bytesLeftThisMessage = 0;
                uint bytesRead = 0;

                return PeekNamedPipe(this._handle, IntPtr.Zero, 0, ref bytesRead, ref bytesAvailable, ref bytesLeftThisMessage) &&
                       bytesAvailable != 0;
            }
        }

        /// <summary>
        /// Derived from _mode, which Open, Create or a State snapshot set.
        /// </summary>
        public override bool CanRead
        {
            get { return (this._mode & FileAccess.Read) > 0; }
        }

        public override bool CanWrite
        {
            get { return (this._mode & FileAccess.Write) > 0; }
        }

        public override bool CanSeek => false;

        public override long Length
        {
            get { throw new NotSupportedException("PipeStream does not support seeking"); }
        }

        /// <summary>
        /// The setter silently ignores the value, while the getter throws.
        /// </summary>
        public override long Position
        {
            get { throw new NotSupportedException("PipeStream does not support seeking"); }
            set { }
        }

        /// <summary>
        /// Checks only for a closed handle; the result of FlushFileBuffers is not inspected.
        /// </summary>
        public override void Flush()
        {
            if (this._handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException("PipeStream", "The stream has already been closed");
            }
            FlushFileBuffers(this._handle);
        }

        /// <summary>
        /// ReadFile either completes at once and fills bytesRead, or reports ERROR_IO_PENDING and
        /// is awaited. The method returns 0, like end of stream, when the pipe is not connected
        /// (233) or when Abort fires. It throws on timeout and on other errors.
        /// </summary>
        public override unsafe int Read( byte[] buffer, int offset, int count )
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer), "The buffer to read into cannot be null");
            }

            // The size check runs before the sign checks. For example, offset -1 and count 5 on a
            // 10-byte buffer passes this check and is then rejected as a negative offset.
            if (buffer.Length < (offset + count))
            {
                throw new ArgumentException("Buffer is not large enough to hold requested data", nameof(buffer));
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset cannot be negative");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Count cannot be negative");
            }

            if (!this.CanRead)
            {
                throw new NotSupportedException("The stream does not support reading");
            }

            if (this._handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException("PipeStream", "The stream has already been closed");
            }

            uint bytesRead = 0;

            // The buffer stays pinned only inside this block. That is why the abort and timeout
            // paths wait for the cancelled operation to finish before leaving, so the kernel no
            // longer writes into memory that may move.
            fixed (byte* pt_buffer = buffer)
            {
                this.ResetOverlapped();
                if (!ReadFile(this._handle, (IntPtr)(pt_buffer + offset), (uint)count, ref bytesRead, this._overlapped))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error != ERROR_IO_PENDING)
                    {
                        if (error == 233) // Pipe not connected
                        {
                            return 0;
                        }
                        throw new PipeException(error, "ReadFile failed");
                    }

                    // Index 0 means the read completed and index 1 means abort. WaitAny reports
                    // the lowest signaled index, so a completion that races with Abort still
                    // counts as data.
                    var waitResult = WaitHandle.WaitAny(new WaitHandle[] { this._overlappedEvent, this.abortEvent }, this.Timeout);
                    switch (waitResult)
                    {
                        case 1:
                            // CancelIo is followed by a waiting GetOverlappedResult so that the
                            // operation has fully ended before the OVERLAPPED block and buffer are
                            // reused.
                            CancelIo(this._handle);
                            GetOverlappedResult(this._handle, this._overlapped, out bytesRead, true);
                            return 0;
                        case (int) WaitHandle.WaitTimeout:
                            CancelIo(this._handle);
                            GetOverlappedResult(this._handle, this._overlapped, out bytesRead, true);
                            throw new TimeoutException($"Timeout when reading from pipe. Timeout is set to {this.Timeout}.");
                        default:
                            // bWait is false because the event is already signaled, so the result
                            // is ready without blocking.
                            if (!GetOverlappedResult(this._handle, this._overlapped, out bytesRead, false))
                            {
                                error = Marshal.GetLastWin32Error();

                                if (error == 233) // Pipe not connected
                                {
                                    return 0;
                                }

                                throw new PipeException(error, "GetOverlappedResult failed");
                            }
                            break;
                    }
                }
            }

            // bytesRead comes either from a synchronous ReadFile or from GetOverlappedResult after
            // a pending one.
            return (int)bytesRead;
        }

        /// <summary>
        /// The handle field is cleared whether or not it was owned, so any later Read, Write or
        /// Flush throws ObjectDisposedException.
        /// </summary>
        public override void Close()
        {
            if (this._handleOwned)
            {
                CloseHandle(this._handle);
            }
            this._handle = IntPtr.Zero;

            this.CleanUp();
        }

        /// <summary>
        /// Safe to call twice because each resource is nulled after release. SuppressFinalize runs
        /// once the memory is freed, so an explicit Close stops the finalizer from repeating this
        /// work.
        /// </summary>
        private void CleanUp()
        {
            if (this._overlapped != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this._overlapped);
                this._overlapped = IntPtr.Zero;

                GC.SuppressFinalize(this);
            }

            if (this._overlappedEvent != null)
            {
                this._overlappedEvent.Close();
                this._overlappedEvent = null;
            }
        }

        public override void SetLength( long length )
        {
            throw new NotSupportedException("PipeStream doesn't support SetLength");
        }

        /// <summary>
        /// Follows the same overlapped pattern as Read, except that Abort throws instead of
        /// returning 0 and a broken pipe is not treated specially.
        /// </summary>
        public override unsafe void Write( byte[] buffer, int offset, int count )
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer), "The buffer to write into cannot be null");
            }

            if (buffer.Length < (offset + count))
            {
                throw new ArgumentException("Buffer does not contain amount of requested data", nameof(buffer));
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset cannot be negative");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Count cannot be negative");
            }

            if (!this.CanWrite)
            {
                throw new NotSupportedException("The stream does not support writing");
            }
            if (this._handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException("PipeStream", "The stream has already been closed");
            }

            fixed (byte* pt_buffer = buffer)
            {
                uint written = 0;
                this.ResetOverlapped();
                if (!WriteFile(this._handle, (IntPtr)(pt_buffer + offset), (uint)count, ref written, this._overlapped))
                {
                    // Both reads of the last error return the same code because no other P/Invoke
                    // runs between them.
                    if (Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
                    {
                        throw new PipeException(Marshal.GetLastWin32Error(), $"Writing to the pipe '{this._name}' failed.");
                    }
                    var waitResult = WaitHandle.WaitAny(new WaitHandle[] { this._overlappedEvent, this.abortEvent }, this.Timeout);
                    switch (waitResult)
                    {
                        case 1:
                            CancelIo(this._handle);
                            GetOverlappedResult(this._handle, this._overlapped, out written, true);
                            throw new PipeException("Operation aborted.");

                        case (int) WaitHandle.WaitTimeout:
                            CancelIo(this._handle);
                            GetOverlappedResult(this._handle, this._overlapped, out written, true);
                            throw new TimeoutException("Timeout when writing to pipe.");
                        default:
                            if (!GetOverlappedResult(this._handle, this._overlapped, out written, false))
                            {
                                throw new PipeException(Marshal.GetLastWin32Error(), "GetOverlappedResult failed");
                            }
                            break;
                    }
                }

                // Applies to synchronous and overlapped completion alike. For example, count 100
                // with written 60 throws IOException instead of returning a partial write.
                if (written < count)
                {
                    throw new IOException("Unable to write entire buffer to stream");
                }
            }
        }

        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException("PipeStream doesn't support seeking");
        }

        /// <summary>
        /// Always throws; set Timeout instead to bound a read.
        /// </summary>
        public override int ReadTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Always throws; Timeout bounds writes as well.
        /// </summary>
        public override int WriteTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Call this after passing GetState to another instance so that this one's Close leaves the
        /// shared handle open.
        /// </summary>
        public void ReleaseOwnership()
        {
            this._handleOwned = false;
        }

        /// <summary>
        /// Captures the raw handle, peer type, mode and HasClient for the State constructor. It
        /// duplicates nothing, so both instances refer to the same OS handle.
        /// </summary>
        public State GetState()
        {
            return new State(this._handle, this._peerType, this._mode, this.HasClient);
        }
    }
}
