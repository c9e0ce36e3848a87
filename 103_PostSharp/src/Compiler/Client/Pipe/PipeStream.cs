/*
 * Wraps a Windows named pipe handle as a non-seekable Stream, using kernel32 calls with overlapped
 * I/O. Clients connect to an existing pipe through the constructors or Open. Servers make a new
 * pipe through Create, which limits access to the current user. Read and Write share one unmanaged
 * OVERLAPPED block and one completion event, and each call resets that block before it issues its
 * operation. They then wait for either the completion event or the abort event, for up to Timeout.
 * GetState and the state constructor move a handle between instances, and ReleaseOwnership stops
 * Dispose from closing it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    public partial class PipeStream : Stream
    {
        /// <summary>
        /// The only failure code from ReadFile or WriteFile that leads to waiting on the events;
        /// any other code ends the call at once.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;
        /// <summary>
        /// Revision argument expected by ConvertStringSecurityDescriptorToSecurityDescriptor.
        /// </summary>
        private const uint SDDL_REVISION_1 = 1;

        /// <summary>
        /// Open ORs these together according to the FileAccess flags it is given.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Compared against handle.ToInt32() after CreateFile and CreateNamedPipe.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Passed to CreateFile and ORed into the CreateNamedPipe open mode, so the handle supports
        /// the event-based overlapped reads and writes used below. It has the same numeric value as
        /// GENERIC_WRITE, but it goes into a different parameter.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// ServerMode values are cast straight into the open mode, so they carry these same bits.
        /// </summary>
        private const uint PIPE_ACCESS_OUTBOUND = 0x00000002;
        private const uint PIPE_ACCESS_INBOUND = 0x00000001;
        private const uint PIPE_WAIT = 0x00000000;
        private const uint PIPE_TYPE_BYTE = 0x00000000;
        /// <summary>
        /// Lets any number of server instances share one pipe name.
        /// </summary>
        private const uint PIPE_UNLIMITED_INSTANCES = 255;
        private const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;
        /// <summary>
        /// IsConnected treats this code as proof that a client is already attached.
        /// </summary>
        private const int ERROR_PIPE_CONNECTED = 535;
        private const int ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// Open retries the whole wait-and-open sequence when it gets this code.
        /// </summary>
        private const int ERROR_PIPE_BUSY = 231;
        /// <summary>
        /// Read treats this code as the peer having closed the pipe and returns 0.
        /// </summary>
        private const int ERROR_PIPE_NOT_CONNECTED = 233;

        /// <summary>
        /// Field order and sizes follow the Win32 structure, because
        /// AllocateOwnerOnlySecurityAttributes copies it byte for byte into unmanaged memory.
        /// </summary>
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Create casts the value directly into dwOpenMode. InboundOnly is 1 and OutboundOnly is 2,
        /// matching the pipe access bits, and Bidirectional is both bits together. With None, the
        /// stream's mode stays 0.
        /// </summary>
        public enum ServerMode
        {
            None = 0,
            InboundOnly = 1,
            OutboundOnly = 2,
            Bidirectional = 3
        }

        /// <summary>
        /// Installed as OVERLAPPED.EventHandle by ResetOverlapped, and signaled when a pending read
        /// or write completes.
        /// </summary>
        private readonly AutoResetEvent _overlappedEvent = new AutoResetEvent(false);

        /// <summary>
        /// A manual-reset event, so once Abort sets it, it stays set and every later wait sees it.
        /// WaitAny reports the lowest signaled index, so a completion that is already signaled
        /// still wins over an abort.
        /// </summary>
        private ManualResetEvent abortEvent;

        /// <summary>
        /// After CancelIo this is called with bWait true, so the cancelled operation finishes while
        /// the buffer is still pinned.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped,
                                                       out uint lpNumberOfBytesTransferred,
                                                       bool bWait);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WaitNamedPipe([MarshalAs(UnmanagedType.LPWStr)] string lpNamedPipeName, int nTimeOut);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPWStr)] string lpFileName, uint dwDesiredAccess,
                                                uint dwShareMode, IntPtr lpSecurityAttributes,
                                                uint dwCreationDisposition, uint dwFlagsAndAttributes,
                                                IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe([MarshalAs(UnmanagedType.LPWStr)] string lpName, uint dwOpenMode,
                                                     uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize,
                                                     uint nInBufferSize, uint nDefaultTimeOut,
                                                     IntPtr pipeSecurityDescriptor);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DisconnectNamedPipe(IntPtr hHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ConnectNamedPipe(IntPtr hHandle, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(IntPtr handle, IntPtr buffer, uint nBufferSize, ref uint bytesRead,
                                                 ref uint bytesAvail, ref uint bytesLeftThisMessage);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr handle, IntPtr buffer, uint toRead, ref uint read, IntPtr lpOverLapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr handle, IntPtr buffer, uint count, ref uint written,
                                             IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out int clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out int serverProcessId);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            [MarshalAs(UnmanagedType.LPWStr)] string stringSecurityDescriptor, uint stringSDRevision,
            out IntPtr securityDescriptor, out int securityDescriptorSize);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// IntPtr.Zero marks the stream as closed; Read, Write and Flush throw
        /// ObjectDisposedException when they see it.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Dispose closes the handle only while this is true.
        /// </summary>
        private bool _handleOwned = true;
        private FileAccess _mode;
        /// <summary>
        /// Disconnect and IsConnected only work when this is Server.
        /// </summary>
        private readonly PipeStreamMode _peerType;

        /// <summary>
        /// Passed as the WaitAny timeout in milliseconds; the default of -1 waits without limit.
        /// </summary>
        private int timeout = -1;

        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Unmanaged NativeOverlapped allocated by Initialize and freed by Dispose; its address is
        /// handed to every ReadFile and WriteFile call.
        /// </summary>
        private IntPtr _overlapped;
        private readonly string _name;
        /// <summary>
        /// Set only from a restored state and cleared by Disconnect.
        /// </summary>
        public bool HasClient { get; private set; }

        /// <summary>
        /// Used only by Create. It runs Initialize but opens nothing; Create puts the pipe handle
        /// in afterwards.
        /// </summary>
        private PipeStream(string name)
        {
            this._name = name;
            _handle = IntPtr.Zero;
            _mode = 0;
            _peerType = PipeStreamMode.Server;

            Initialize();
        }

        ~PipeStream()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs from both Dispose() and the finalizer. It zeroes _handle so later I/O reports the
        /// stream as disposed. It also zeroes _overlapped after freeing it, so a second call does
        /// not free it twice.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_handleOwned)
            {
                CloseHandle(_handle);
            }

            _handle = IntPtr.Zero;
            if (_overlapped != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_overlapped);
                _overlapped = IntPtr.Zero;
            }

            if (_overlappedEvent != null)
                _overlappedEvent.Close();

            if (abortEvent != null)
                abortEvent.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// A pending Read then returns 0 and a pending Write throws. Because the event stays set,
        /// later calls behave the same way as soon as they would wait.
        /// </summary>
        public void Abort()
        {
            abortEvent.Set();
        }


        /// <summary>
        /// Clears the status and offset fields and puts the event handle back before each
        /// operation, so the OVERLAPPED block can be reused. Off Windows it throws instead.
        /// </summary>
        private unsafe void ResetOverlapped()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            NativeOverlapped* overlapped = (NativeOverlapped*)_overlapped;
            overlapped->InternalHigh = IntPtr.Zero;
            overlapped->InternalLow = IntPtr.Zero;
            overlapped->OffsetHigh = 0;
            overlapped->OffsetLow = 0;
            overlapped->EventHandle = _overlappedEvent.SafeWaitHandle.DangerousGetHandle();
        }

        /// <summary>
        /// Every constructor calls this before any I/O can use _overlapped or abortEvent.
        /// </summary>
        private void Initialize()
        {
            int overlappedSize = Marshal.SizeOf(typeof(NativeOverlapped));
            _overlapped = Marshal.AllocHGlobal(overlappedSize);

            abortEvent = new ManualResetEvent(false);

            ResetOverlapped();
        }

        /// <summary>
        /// Client that waits without limit for the pipe to appear.
        /// </summary>
        public PipeStream(string pipename, FileAccess mode)
            : this(pipename, mode, -1)
        {
        }

        /// <summary>
        /// Client constructor. Any exception from Open propagates, so a half-built instance is
        /// never returned.
        /// </summary>
        public PipeStream(string pipename, FileAccess mode, int wait)
        {
            _handle = IntPtr.Zero;
            _peerType = PipeStreamMode.Client;
            this._name = pipename;

            Initialize();
            Open(pipename, mode, wait);
        }

        /// <summary>
        /// Restores a stream from a snapshot without opening anything. handleOwned decides whether
        /// this instance closes the handle when it is disposed.
        /// </summary>
        public PipeStream(PipeStreamState state, bool handleOwned)
        {
            _handle = state.Handle;
            _mode = state.Mode;
            _peerType = state.PeerType;
            HasClient = state.HasClient;
            _handleOwned = handleOwned;
            Initialize();
        }

        /// <summary>
        /// The outer loop repeats the wait-and-open sequence whenever CreateFile reports the pipe
        /// is busy. The inner loop polls until a server instance exists or the deadline passes.
        /// </summary>
        public void Open(string pipename, FileAccess mode, int waitTimeout)
        {
            IntPtr handle;
            DateTime timeoutTime;

            while (true)
            {
                // The deadline is recomputed on every outer pass. For example, with waitTimeout
                // 500 and a busy failure after 300 ms, the next wait gets a fresh 500 ms. A
                // negative value means no deadline.
                timeoutTime = waitTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(waitTimeout);
                // Seeded with file-not-found so the inner loop runs at least once. If waitTimeout
                // is 0, the deadline has already passed, the loop is skipped, and a
                // TimeoutException follows.
                int lastWin32Error = ERROR_FILE_NOT_FOUND;
                while (lastWin32Error == ERROR_FILE_NOT_FOUND && DateTime.Now < timeoutTime)
                {
                    // WaitNamedPipe fails with file-not-found while no instance of the pipe exists
                    // yet, so the loop keeps polling every 10 ms.
                    if (!WaitNamedPipe(pipename, waitTimeout))
                    {
                        lastWin32Error = Marshal.GetLastWin32Error();
                        if (lastWin32Error != ERROR_FILE_NOT_FOUND)
                        {
                            // Any other error ends the polling and is reported through the
                            // TimeoutException below, along with its code.
                            break;
                        }

                        // Sleep in a loop, because sometimes pipe thinks that client is active and wait fails, but file open fails too
                        Thread.Sleep(10);
                    }
                    else
                    {
                        lastWin32Error = 0;
                    }
                }

                // Still nonzero means either the deadline passed while the pipe was missing, or
                // the wait failed for another reason.
                if (lastWin32Error != 0)
                {
                    throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "Timeout when waiting for pipe '{0}'. Timeout was set to {1} ms. Error: {2}.",
                                                             pipename, waitTimeout, lastWin32Error));
                }

                // Example: FileAccess.ReadWrite (3) sets both bits, giving GENERIC_READ |
                // GENERIC_WRITE.
                uint access = 0;

                if (((int)mode & (int)FileAccess.Read) > 0)
                {
                    access |= GENERIC_READ;
                }

                if (((int)mode & (int)FileAccess.Write) > 0)
                {
                    access |= GENERIC_WRITE;
                }

                // Share mode is 0, and the overlapped flag is needed because Read and Write pass
                // an OVERLAPPED block.
                handle = CreateFile(pipename, access, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED,
                                    IntPtr.Zero);

                if (handle.ToInt32() != INVALID_HANDLE_VALUE)
                {
                    break;
                }

                int error = Marshal.GetLastWin32Error();
                // Busy means another client took the free instance between the wait and the open,
                // so the loop goes back to waiting. Any other error is fatal.
                if (error != ERROR_PIPE_BUSY)
                {
                    throw new PipeException(error, string.Format(CultureInfo.InvariantCulture, "PipeStream.Open failed, win32 error code {0}, pipename '{1}'.", error,
                                                                  pipename));
                }
            }

            // Fields are assigned only after a successful open, so a failed Open leaves them
            // unchanged.
            _mode = mode;
            _handle = handle;
        }

        /// <summary>
        /// Server side. It builds an owner-only security descriptor, creates the pipe, and frees
        /// the security buffers whatever the outcome. It then wraps the handle in a server-mode
        /// stream whose access mode comes from ServerMode.
        /// </summary>
        public static PipeStream Create(string pipeName, ServerMode mode)
        {
            string actualPipeName = pipeName;

            IntPtr securityDescriptor;
            IntPtr securityAttributes = AllocateOwnerOnlySecurityAttributes(out securityDescriptor);
            IntPtr handle;
            int error;

            try
            {
                // FILE_FLAG_OVERLAPPED
                handle = CreateNamedPipe(actualPipeName, (uint)mode | FILE_FLAG_OVERLAPPED, PIPE_WAIT, PIPE_UNLIMITED_INSTANCES, 8192, 8192,
                                         NMPWAIT_WAIT_FOREVER, securityAttributes);
                // Captured straight away, before the cleanup calls in the finally block run.
                error = Marshal.GetLastWin32Error();
            }
            finally
            {
                // These buffers are only needed for the CreateNamedPipe call itself.
                if (securityAttributes != IntPtr.Zero)
                    Marshal.FreeHGlobal(securityAttributes);
                if (securityDescriptor != IntPtr.Zero)
                    LocalFree(securityDescriptor);
            }

            if (handle.ToInt32() == INVALID_HANDLE_VALUE)
            {
                throw new PipeException("Error creating named pipe " + actualPipeName + " . Internal error: " + error.ToString(CultureInfo.InvariantCulture));
            }

            // The object initializer sets _handle after the private constructor has run
            // Initialize.
            PipeStream pipeStream = new PipeStream(pipeName)
                                    {
                                        _handle = handle
                                    };

            // ServerMode.None matches no case, so _mode stays 0 and both CanRead and CanWrite are
            // false.
            switch (mode)
            {
                case ServerMode.InboundOnly:
                    pipeStream._mode = FileAccess.Read;
                    break;

                case ServerMode.OutboundOnly:
                    pipeStream._mode = FileAccess.Write;
                    break;

                case ServerMode.Bidirectional:
                    pipeStream._mode = FileAccess.ReadWrite;
                    break;
            }

            return pipeStream;
        }

        /// <summary>
        /// Returns an unmanaged SECURITY_ATTRIBUTES block. The caller frees it with FreeHGlobal,
        /// and frees the descriptor returned through the out parameter with LocalFree.
        /// </summary>
        private static IntPtr AllocateOwnerOnlySecurityAttributes(out IntPtr securityDescriptor)
        {
            securityDescriptor = IntPtr.Zero;

            PipePeerIdentity ownerInfo = PipePeerIdentity.ForCurrentProcess();
            string ownerSid = ownerInfo.UserSid;

            // A protected DACL with a single ACE granting generic all access to the current user's
            // SID, so no other account is granted access.
            string sddl = string.Format(CultureInfo.InvariantCulture, "D:P(A;;GA;;;{0})", ownerSid);

            int dummy;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SDDL_REVISION_1, out securityDescriptor, out dummy))
            {
                int error = Marshal.GetLastWin32Error();
                throw new PipeException("Cannot build the pipe security descriptor. Internal error: " + error.ToString(CultureInfo.InvariantCulture));
            }

            SECURITY_ATTRIBUTES secAttributes = new SECURITY_ATTRIBUTES();
            secAttributes.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            secAttributes.lpSecurityDescriptor = securityDescriptor;
            // 0 keeps the handle from being inherited by child processes.
            secAttributes.bInheritHandle = 0;

            IntPtr securityAttributes = Marshal.AllocHGlobal(secAttributes.nLength);
            // fDeleteOld is false because the memory was just allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(secAttributes, securityAttributes, false);

            return securityAttributes;
        }

        /// <summary>
        /// Returns the Win32 result directly; processId is only meaningful when it is true.
        /// </summary>
        public bool TryGetClientProcessId(out int processId)
        {
            return GetNamedPipeClientProcessId(_handle, out processId);
        }
        public bool TryGetServerProcessId(out int processId)
        {
            return GetNamedPipeServerProcessId(_handle, out processId);
        }

        /// <summary>
        /// HasClient is cleared before the peer check, so even a client-side call that throws
        /// leaves it false.
        /// </summary>
        public void Disconnect()
        {
            this.HasClient = false;
            if (_peerType != PipeStreamMode.Server)
            {
                throw new PipeException("Disconnect() is only for server-side streams");
            }

            DisconnectNamedPipe(_handle);
        }

        /// <summary>
        /// Calls ConnectNamedPipe with no OVERLAPPED. It reports true only when the call fails with
        /// ERROR_PIPE_CONNECTED, meaning a client attached earlier. A call that succeeds reports
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_peerType != PipeStreamMode.Server)
                {
                    throw new PipeException("IsConnected() is only for server-side streams");
                }

                if (!ConnectNamedPipe(_handle, IntPtr.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == ERROR_PIPE_CONNECTED)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Peeks with an empty buffer only to get the count of bytes waiting. If the peek fails,
        /// the property reports false rather than throwing.
        /// </summary>
        public bool DataAvailable
        {
            get
            {
                uint numBytes = 0, avail = 0, left = 0;

                if (PeekNamedPipe(_handle, IntPtr.Zero, 0, ref numBytes, ref avail, ref left))
                {
                    return (avail != 0);
                }

                return false;
            }
        }

        /// <summary>
        /// A bit test on the FileAccess value: Read is 1, Write is 2, ReadWrite is 3.
        /// </summary>
        public override bool CanRead
        {
            get { return ((int)this._mode & (int)FileAccess.Read) > 0; }
        }

        public override bool CanWrite
        {
            get { return ((int)this._mode & (int)FileAccess.Write) > 0; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException("PipeStream does not support seeking"); }
        }

        /// <summary>
        /// The setter ignores any value it is given.
        /// </summary>
        public override long Position
        {
            get { throw new NotSupportedException("PipeStream does not support seeking"); }
            set { }
        }

        /// <summary>
        /// The result of FlushFileBuffers is ignored.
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
        /// Returns 0 when the peer has closed the pipe or Abort was called, and throws
        /// TimeoutException once Timeout elapses. Otherwise it returns the byte count, which can be
        /// lower than count.
        /// </summary>
        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer", "The buffer to read into cannot be null");
            }

            if (buffer.Length < (offset + count))
            {
                throw new ArgumentException("Buffer is not large enough to hold requested data", "buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "Offset cannot be negative");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "Count cannot be negative");
            }

            if (!CanRead)
            {
                throw new NotSupportedException("The stream does not support reading");
            }

            if (this._handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException("PipeStream", "The stream has already been closed");
            }

            uint bytesRead = 0;
            // The buffer stays pinned for the whole operation, including the wait, because the
            // system writes into it asynchronously. This is why cancellation also completes inside
            // this block.
            fixed (byte* p = buffer)
            {
                ResetOverlapped();

                if (!ReadFile(_handle, (IntPtr)(p + offset), (uint)count, ref bytesRead, _overlapped))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    if (errorCode != ERROR_IO_PENDING)
                    {
                        if (errorCode == ERROR_PIPE_NOT_CONNECTED)
                        {
                            // Remote party has closed the pipe.
                            return 0;
                        }

                        throw new PipeException(errorCode, "ReadFile failed");
                    }

                    // Index 0 is the completion event and index 1 is abortEvent.
                    switch (WaitHandle.WaitAny(new WaitHandle[] { _overlappedEvent, abortEvent }, this.Timeout))
                    {
                        // An abort is reported like end of stream. Any bytes already moved by the
                        // cancelled read are discarded.
                        case 1:
                            CancelIo(_handle);
                            GetOverlappedResult(_handle, _overlapped, out bytesRead, true);
                            return 0;

                        // The read is cancelled and its completion awaited before the exception
                        // leaves, so nothing writes to the buffer after it is unpinned.
                        case WaitHandle.WaitTimeout:
                            CancelIo(_handle);
                            GetOverlappedResult(_handle, _overlapped, out bytesRead, true);
                            throw new TimeoutException(
                                string.Format(CultureInfo.InvariantCulture, "Timeout when reading from pipe. Timeout is set to {0}.", Timeout));

                        default:
                            // bWait is false because the completion event has already signaled.
                            if (!GetOverlappedResult(_handle, _overlapped, out bytesRead, false))
                            {
                                errorCode = Marshal.GetLastWin32Error();
                                if (errorCode == ERROR_PIPE_NOT_CONNECTED)
                                {
                                    // Remote party has closed the pipe.
                                    return 0;
                                }

                                throw new PipeException(errorCode, "GetOverlappedResult failed");
                            }
                            break;
                    }
                }
            }

            // On the immediate-success path, bytesRead comes from ReadFile itself. Example: asking
            // for 100 bytes when 40 are queued returns 40.
            return (int)bytesRead;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("PipeStream doesn't support SetLength");
        }

        /// <summary>
        /// Follows the same pattern as Read, except that an abort throws instead of returning, and
        /// a short write is an error.
        /// </summary>
        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer", "The buffer to write into cannot be null");
            }

            if (buffer.Length < (offset + count))
            {
                throw new ArgumentException("Buffer does not contain amount of requested data", "buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "Offset cannot be negative");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", count, "Count cannot be negative");
            }

            if (!CanWrite)
            {
                throw new NotSupportedException("The stream does not support writing");
            }

            if (this._handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException("PipeStream", "The stream has already been closed");
            }

            fixed (byte* p = buffer)
            {
                uint bytesWritten = 0;

                ResetOverlapped();

                if (!WriteFile(_handle, (IntPtr)(p + offset), (uint)count, ref bytesWritten, _overlapped))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    if (errorCode != ERROR_IO_PENDING)
                    {
                        throw new PipeException(errorCode, string.Format(CultureInfo.InvariantCulture, "Writing to the pipe '{0}' failed.", _name));
                    }

                    switch (WaitHandle.WaitAny(new WaitHandle[] { _overlappedEvent, abortEvent }, Timeout))
                    {
                        case 1:
                            CancelIo(_handle);
                            GetOverlappedResult(_handle, _overlapped, out bytesWritten, true);
                            throw new PipeException("Operation aborted.");

                        case WaitHandle.WaitTimeout:
                            CancelIo(_handle);
                            GetOverlappedResult(_handle, _overlapped, out bytesWritten, true);
                            throw new TimeoutException("Timeout when writing to pipe.");

                        default:
                            if (!GetOverlappedResult(_handle, _overlapped, out bytesWritten, false))
                            {
                                throw new PipeException(Marshal.GetLastWin32Error(), "GetOverlappedResult failed");
                            }
                            break;
                    }
                }

                // This check covers both the immediate and the pending path. Example: count 100
                // with bytesWritten 60 throws IOException.
                if (bytesWritten < count)
                    throw new IOException("Unable to write entire buffer to stream");
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("PipeStream doesn't support seeking");
        }

        /// <summary>
        /// Both timeout properties always throw; the wait limit for reads and writes is set through
        /// Timeout.
        /// </summary>
        public override int ReadTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int WriteTimeout
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }


        /// <summary>
        /// After this, Dispose and the finalizer leave the handle open but still free the
        /// OVERLAPPED block and the events.
        /// </summary>
        public void ReleaseOwnership()
        {
            _handleOwned = false;
        }

        /// <summary>
        /// A snapshot for the state constructor. It does not change ownership; ReleaseOwnership
        /// does that.
        /// </summary>
        public PipeStreamState GetState()
        {
            return new PipeStreamState(_handle, _peerType, _mode, this.HasClient);
        }
    }
}
