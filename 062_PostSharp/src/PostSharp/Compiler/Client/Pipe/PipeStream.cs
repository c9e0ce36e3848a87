/*
 * Wraps a Win32 named pipe handle in a Stream by calling kernel32 through P/Invoke, covering both
 * the client side (waiting for and opening an existing pipe) and the server side (creating a pipe
 * instance and disconnecting clients). Each read and write is issued as overlapped I/O on one
 * unmanaged OVERLAPPED block. Its event is waited on together with an abort event, so a blocked
 * call ends on completion, after Timeout, or when Abort is called from another thread. The handle
 * can be exported with GetState and adopted by another instance, and ReleaseOwnership keeps
 * Dispose from closing it. Seek, SetLength, Length, reading Position and the
 * ReadTimeout/WriteTimeout properties throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Implements a duplex pipe.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public partial class PipeStream : Stream
    {
        /// <summary>
        /// Create passes these values straight in as the access bits of CreateNamedPipe's open
        /// mode. InboundOnly and OutboundOnly equal PIPE_ACCESS_INBOUND and PIPE_ACCESS_OUTBOUND,
        /// and Bidirectional is their OR (1 | 2 = 3).
        /// </summary>
        public enum ServerMode
        {
            None = 0,
            InboundOnly = 0x01,
            OutboundOnly = 0x02,
            Bidirectional = 0x03
        }

        /// <summary>
        /// ReadFile and WriteFile report this when an overlapped operation has started but not
        /// finished; Read and Write treat it as a signal to wait on the event rather than as a
        /// failure.
        /// </summary>
        const int ERROR_IO_PENDING = 997;   // 0x000003E5

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;

        private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Both CreateFile and CreateNamedPipe are given this flag, because Read and Write always
        /// pass an OVERLAPPED pointer and wait on its event.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        private const uint OPEN_EXISTING = 3;

        private const uint PIPE_ACCESS_OUTBOUND = 0x00000002;
        private const uint PIPE_ACCESS_INBOUND = 0x00000001;
        private const uint PIPE_WAIT = 0x00000000;
        private const uint PIPE_TYPE_BYTE = 0x00000000;
        private const uint PIPE_UNLIMITED_INSTANCES = 255;

        private const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;

        /// <summary>
        /// ConnectNamedPipe fails with this code when a client is already attached to the instance;
        /// IsConnected relies on it.
        /// </summary>
        private const int ERROR_PIPE_CONNECTED = 535;

        #region Native methods

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool GetOverlappedResult( IntPtr hFile, IntPtr lpOverlapped, out uint lpNumberOfBytesTransferred, bool bWait );

        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        private static extern bool WaitNamedPipe( [MarshalAs( UnmanagedType.LPWStr )] string lpNamedPipeName, int nTimeOut );

        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        private static extern IntPtr CreateFile( [MarshalAs( UnmanagedType.LPWStr )] string lpFileName, uint dwDesiredAccess,
                                     uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                                     uint dwFlagsAndAttributes, IntPtr hTemplateFile );

        [DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        private static extern IntPtr CreateNamedPipe( [MarshalAs( UnmanagedType.LPWStr )] string lpName, uint dwOpenMode,
                                          uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize,
                                          uint nDefaultTimeOut, IntPtr pipeSecurityDescriptor );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool DisconnectNamedPipe( IntPtr hHandle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool ConnectNamedPipe( IntPtr hHandle, IntPtr lpOverlapped );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool PeekNamedPipe( IntPtr handle,
                                      IntPtr buffer, uint nBufferSize, ref uint bytesRead,
                                      ref uint bytesAvail, ref uint bytesLeftThisMessage );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool ReadFile( IntPtr handle, IntPtr buffer,
                                 uint toRead, ref uint read, IntPtr lpOverLapped );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool WriteFile( IntPtr handle, IntPtr buffer,
                                  uint count, ref uint written, IntPtr lpOverlapped );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool CloseHandle( IntPtr handle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool FlushFileBuffers( IntPtr handle );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool CancelIo( IntPtr hFile );

        #endregion


        readonly string _name;
        /// <summary>
        /// When false, Dispose leaves the handle open. ReleaseOwnership clears it, and the state
        /// constructor sets it from its argument.
        /// </summary>
        private bool _handleOwned = true;
        /// <summary>
        /// This is a manual-reset event, so once Abort sets it, every later Read or Write that has
        /// to wait also returns at once; nothing here resets it.
        /// </summary>
        ManualResetEvent abortEvent;

        IntPtr _handle;
        /// <summary>
        /// This is an auto-reset event, placed in the OVERLAPPED block by ResetOverlapped. Windows
        /// signals it when a pending read or write completes, and WaitAny consumes that signal.
        /// </summary>
        readonly AutoResetEvent _overlappedEvent = new AutoResetEvent( false );
        FileAccess _mode;
        readonly PipeStreamMode _peerType;
        /// <summary>
        /// This unmanaged block holds one NativeOverlapped that Read and Write reuse on every call,
        /// so the two must not run at the same time on one stream.
        /// </summary>
        IntPtr _overlapped;

        /// <summary>
        /// This value in milliseconds is passed to WaitHandle.WaitAny in Read and Write; the
        /// default of -1 waits without limit.
        /// </summary>
        int timeout = -1;


        /// <summary>
        /// Gets the timeout value.
        /// </summary>
        /// <value>
        /// The timeout value.
        /// </value>
        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Nothing in this class sets this to true except the state constructor. It is carried
        /// through GetState and cleared by Disconnect.
        /// </summary>
        public bool HasClient
        {
            get;
            private set;
        }


        #region Destruction/dispose

        /// <summary>
        /// Only Create calls this. It marks the stream as server-side and allocates the OVERLAPPED
        /// block, and Create then fills in the handle and the mode.
        /// </summary>
        private PipeStream( string name )
        {
            _name = name;
            _handle = IntPtr.Zero;
            _mode = 0;
            _peerType = PipeStreamMode.Server;

            Initialize();
        }

        /// <summary>
        /// The finalizer still releases the handle and the unmanaged OVERLAPPED memory when Dispose
        /// was never called.
        /// </summary>
        ~PipeStream()
        {
            Dispose( false );
        }

        /// <summary>
        /// Everything released here is unmanaged or wraps an OS handle, so the work runs whatever
        /// the value of disposing. Zeroing the handle makes any later Read, Write or Flush throw
        /// ObjectDisposedException.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( _handleOwned )
                CloseHandle( _handle );

            _handle = IntPtr.Zero;

            if ( _overlapped != IntPtr.Zero )
            {
                Marshal.FreeHGlobal( _overlapped );
                _overlapped = IntPtr.Zero;
            }

            _overlappedEvent?.Close();

            abortEvent?.Dispose();
        }

        /// <summary>
        /// A Read or Write blocked in WaitAny wakes up when this is set: Read then returns 0, and
        /// Write throws PipeException.
        /// </summary>
        public void Abort()
        {
            this.abortEvent.Set();
        }

        #endregion

        // We need to use the event so that we can abort the wait.
        private unsafe void ResetOverlapped()
        {
            // The status fields are cleared and the offsets zeroed before every operation. The
            // event handle is put in so that the next ReadFile or WriteFile signals
            // _overlappedEvent when it completes.
            var nativeOverlapped = (NativeOverlapped*) _overlapped;

            nativeOverlapped->InternalHigh = IntPtr.Zero;
            nativeOverlapped->InternalLow = IntPtr.Zero;
            nativeOverlapped->OffsetHigh = 0;
            nativeOverlapped->OffsetLow = 0;
            nativeOverlapped->EventHandle = _overlappedEvent.SafeWaitHandle.DangerousGetHandle();
        }

        /// <summary>
        /// Every constructor calls this before any I/O, so the OVERLAPPED block and the abort event
        /// exist before Read, Write or Abort can run.
        /// </summary>
        private void Initialize()
        {
            int overlappedSize = Marshal.SizeOf( typeof( NativeOverlapped ) );
            _overlapped = Marshal.AllocHGlobal( overlappedSize );

            abortEvent = new ManualResetEvent( false );

            ResetOverlapped();
        }

        #region Construction and client implementation

        /// <summary>
        /// A wait of -1 gives Open no deadline and makes WaitNamedPipe wait forever.
        /// </summary>
        public PipeStream( string pipename, FileAccess mode )
            : this( pipename, mode, -1 )
        {
        }

        /// <summary>
        /// The connection is made at once through Open, so this constructor throws TimeoutException
        /// or PipeException when the pipe cannot be opened.
        /// </summary>
        public PipeStream( string pipename, FileAccess mode, int wait )
        {
            _handle = IntPtr.Zero;
            _peerType = PipeStreamMode.Client;
            _name = pipename;

            Initialize();
            Open( pipename, mode, wait );
        }

        /// <summary>
        /// Wraps a handle taken from GetState. If handleOwned is false, disposing this instance
        /// leaves the handle open.
        /// </summary>
        public PipeStream( PipeStreamState state, bool handleOwned )
        {
            _handle = state.Handle;
            _mode = state.Mode;
            _peerType = state.PeerType;
            HasClient = state.HasClient;
            _handleOwned = handleOwned;

            Initialize();
        }

        public void Open( string pipename, FileAccess mode, int waitTimeout )
        {
            int error;

            // The outer loop retries as long as CreateFile fails with ERROR_PIPE_BUSY, which
            // happens when another client takes the free instance between WaitNamedPipe and
            // CreateFile.
            do
            {
                var now = DateTime.Now;
                // The deadline is recomputed on every outer pass. For example, a waitTimeout of
                // 500 gives now + 500 ms, and a negative value gives DateTime.MaxValue.
                var timeOut = waitTimeout < 0 ? DateTime.MaxValue : now.AddMilliseconds( waitTimeout );
                error = (int) ErrorCodes.ERROR_FILE_NOT_FOUND;
                // While the pipe name does not exist yet, this loop polls every 10 ms until the
                // deadline; any other error leaves it at once.
                while ( error == (int) ErrorCodes.ERROR_FILE_NOT_FOUND && DateTime.Now < timeOut )
                {
                    var result = WaitNamedPipe( pipename, waitTimeout );

                    if ( !result )
                    {
                        error = Marshal.GetLastWin32Error();

                        if ( error != (int) ErrorCodes.ERROR_FILE_NOT_FOUND )
                        {
                            break;
                        }

                        Thread.Sleep( 10 );
                    }
                    else
                    {
                        error = 0;
                    }
                }


                // Any error left at this point is reported as a TimeoutException, whether the name
                // never appeared or WaitNamedPipe failed for another reason. With a waitTimeout of
                // 0 the deadline equals now, so the loop usually never runs and this throws.
                if ( error != 0 )
                {
                    throw new TimeoutException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Timeout when waiting for pipe '{0}'. Timeout was set to {1} ms. Error: {2}.", pipename,
                            waitTimeout, error ) );
                }

                // FileAccess.ReadWrite sets both bits, which gives GENERIC_READ | GENERIC_WRITE.
                uint access = 0;
                if ( ( mode & FileAccess.Read ) > 0 )
                {
                    access |= GENERIC_READ;
                }
                if ( ( mode & FileAccess.Write ) > 0 )
                {
                    access |= GENERIC_WRITE;
                }
                
                // Share mode 0 and OPEN_EXISTING mean CreateFile only attaches to a pipe instance
                // the server has already created.
                var handle = CreateFile( pipename, access, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero );

                // CanRead and CanWrite work from the _mode stored here.
                if ( handle.ToInt32() != INVALID_HANDLE_VALUE )
                {
                    _mode = mode;
                    _handle = handle;
                    return;
                }

                error = Marshal.GetLastWin32Error();
            }
            while ( error == (int) ErrorCodes.ERROR_PIPE_BUSY );

            // This is reached for any CreateFile error other than ERROR_PIPE_BUSY.
            throw new PipeException(
                error,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "PipeStream.Open failed, win32 error code {0}, pipename '{1}'.", error, pipename ) );
        }

        #endregion

        #region Server implementation

        /// <summary>
        /// Creates one server instance in byte mode with 8192-byte buffers. The stream it returns
        /// has no client yet; IsConnected issues the ConnectNamedPipe call.
        /// </summary>
        public static PipeStream Create( string pipeName, ServerMode mode )
        {
            var pName = pipeName;
            var handle = CreateNamedPipe(
                pName, (uint) mode | FILE_FLAG_OVERLAPPED,
                PIPE_WAIT | PIPE_TYPE_BYTE,
                PIPE_UNLIMITED_INSTANCES, 8192, 8192,
                NMPWAIT_WAIT_FOREVER, IntPtr.Zero );

            if ( handle.ToInt32() == INVALID_HANDLE_VALUE )
            {
                throw new PipeException(
                    "Error creating named pipe " + pName + " . Internal error: " +
                    Marshal.GetLastWin32Error().ToString( CultureInfo.InvariantCulture ) );
            }

            var result = new PipeStream( pipeName ) { _handle = handle };
            // The mode is mapped to a FileAccess value for CanRead and CanWrite. ServerMode.None
            // matches no case, so _mode stays 0 and both properties are false.
            switch ( mode )
            {
                case PipeStream.ServerMode.InboundOnly:
                    result._mode = FileAccess.Read;
                    break;

                case PipeStream.ServerMode.OutboundOnly:
                    result._mode = FileAccess.Write;
                    break;

                case PipeStream.ServerMode.Bidirectional:
                    result._mode = FileAccess.ReadWrite;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Detaches the current client from this server instance. HasClient is cleared before the
        /// peer check, so a client-side stream also ends up with false even though the call throws.
        /// </summary>
        public void Disconnect()
        {
            HasClient = false;
            if ( _peerType != PipeStreamMode.Server )
            {
                throw new PipeException( "Disconnect() is only for server-side streams" );
            }
            DisconnectNamedPipe( _handle );
        }

        /// <summary>
        /// Every read of this property makes a new ConnectNamedPipe call. It returns true only when
        /// that call fails with ERROR_PIPE_CONNECTED; a successful call or any other error gives
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if ( _peerType != PipeStreamMode.Server )
                {
                    throw new PipeException( "IsConnected() is only for server-side streams" );
                }
                if ( !ConnectNamedPipe( _handle, IntPtr.Zero ) &&
                     Marshal.GetLastWin32Error() == ERROR_PIPE_CONNECTED )
                {
                    return true;
                }
                return false;
            }
        }

        #endregion
        #region Data presence

        /// <summary>
        /// The zero-size peek consumes nothing and only reads the total number of available bytes.
        /// A failed peek gives false instead of throwing.
        /// </summary>
        public bool DataAvailable
        {
            get
            {
                uint available = 0, dummy2 = 0, dummy3 = 0;
                return PeekNamedPipe( _handle, IntPtr.Zero, 0, ref dummy2, ref available, ref dummy3 ) && available != 0;
            }
        }

        #endregion

        #region Handle access

        /// <summary>
        /// When _mode is zero, both properties are false and Read and Write throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanRead { get { return ( _mode & FileAccess.Read ) > 0; } }
        public override bool CanWrite { get { return ( _mode & FileAccess.Write ) > 0; } }

        #endregion

        #region Seek and length operations - not supported for file I/O

        public override bool CanSeek { get { return false; } }
        public override long Length
        {
            get { throw new NotSupportedException( "PipeStream does not support seeking" ); }
        }
        public override long Position
        {
            get { throw new NotSupportedException( "PipeStream does not support seeking" ); }
            set { }
        }

        #endregion


        #region Overridden I/O methods

        #region Flush

        /// <summary>
        /// On a pipe, FlushFileBuffers waits until the other end has read all the data written.
        /// </summary>
        public override void Flush()
        {
            if ( _handle == IntPtr.Zero )
            {
                throw new ObjectDisposedException( "PipeStream", "The stream has already been closed" );
            }
            FlushFileBuffers( _handle );
        }

        #endregion

        #region Read

        /// <summary>
        /// Returns the number of bytes read. Returns 0 when the pipe is not connected or the wait
        /// is aborted, so callers can treat 0 as the end of the stream.
        /// </summary>
        public override unsafe int Read( byte[] buffer, int offset, int count )
        {
            if ( buffer == null )
            {
                throw new ArgumentNullException( "buffer", "The buffer to read into cannot be null" );
            }
            // The combined size is checked before the signs: a buffer of length 10 with offset 4
            // and count 8 needs 12 bytes and throws here.
            if ( buffer.Length < offset + count )
            {
                throw new ArgumentException( "Buffer is not large enough to hold requested data", "buffer" );
            }
            if ( offset < 0 )
            {
                throw new ArgumentOutOfRangeException( "offset", offset, "Offset cannot be negative" );
            }
            if ( count < 0 )
            {
                throw new ArgumentOutOfRangeException( "count", count, "Count cannot be negative" );
            }
            if ( !CanRead )
            {
                throw new NotSupportedException( "The stream does not support reading" );
            }
            if ( _handle == IntPtr.Zero )
            {
                throw new ObjectDisposedException( "PipeStream", "The stream has already been closed" );
            }

            uint read = 0;

            // The buffer stays pinned because the OS can write into it until the operation ends,
            // so every pending path waits for completion before it leaves this block.
            fixed ( byte* pBuffer = buffer )
            {
                ResetOverlapped();

                // When ReadFile returns true, the read finished at once and read already holds the
                // byte count.
                if ( !ReadFile( _handle, (IntPtr) ( pBuffer + offset ), (uint) count, ref read, _overlapped ) )
                {
                    int error = Marshal.GetLastWin32Error();
                    if ( error != ERROR_IO_PENDING )
                    {
                        // A pipe with no connected peer is reported as end of stream rather than
                        // as an error.
                        if ( error == (int) ErrorCodes.ERROR_PIPE_NOT_CONNECTED )
                        {
                            return 0;
                        }
                        else
                        {
                            throw new PipeException( error, "ReadFile failed" );
                        }
                    }

                    // Index 0 means the read completed and index 1 means Abort was called. If both
                    // are signaled, WaitAny returns the lower index, so a completed read wins over
                    // an abort.
                    switch ( WaitHandle.WaitAny( new WaitHandle[] { _overlappedEvent, this.abortEvent }, this.Timeout ) )
                    {
                        case 1: // aborted
                            // CancelIo followed by a blocking GetOverlappedResult makes sure the
                            // kernel is done with the pinned buffer and the OVERLAPPED block
                            // before returning. Any bytes already transferred are dropped.
                            CancelIo( _handle );
                            GetOverlappedResult( _handle, _overlapped, out read, true );
                            return 0;

                        case WaitHandle.WaitTimeout:
                            // The I/O is cancelled before the TimeoutException, so the OVERLAPPED
                            // block is free for the next call on this stream.
                            CancelIo( _handle );
                            GetOverlappedResult( _handle, _overlapped, out read, true );
                            throw new TimeoutException( string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Timeout when reading from pipe. Timeout is set to {0}.",
                                    this.Timeout ) );
                    }

                      
                    // The event has already fired, so no waiting is needed here; this only
                    // collects the final byte count or the error.
                    if ( !GetOverlappedResult( _handle, _overlapped, out read, false ) )
                    {
                        error = Marshal.GetLastWin32Error();
                        if ( error == (int) ErrorCodes.ERROR_PIPE_NOT_CONNECTED )
                        {
                            return 0;
                        }
                        throw new PipeException( error, "GetOverlappedResult failed" );
                    }
                }
            }
            return (int) read;
        }

        #endregion

        #region SetLength

        /// <summary>
        /// A pipe has no length that can be set.
        /// </summary>
        public override void SetLength( long value )
        {
            throw new NotSupportedException( "PipeStream doesn't support SetLength" );
        }

        #endregion

        #region Write

        /// <summary>
        /// Writes all count bytes or throws. Unlike Read, an abort or a missing peer ends in an
        /// exception here, not in a quiet return.
        /// </summary>
        public override unsafe void Write( byte[] buffer, int offset, int count )
        {
            if ( buffer == null )
            {
                throw new ArgumentNullException( "buffer", "The buffer to write into cannot be null" );
            }
            if ( buffer.Length < offset + count )
            {
                throw new ArgumentException( "Buffer does not contain amount of requested data", "buffer" );
            }
            if ( offset < 0 )
            {
                throw new ArgumentOutOfRangeException( "offset", offset, "Offset cannot be negative" );
            }
            if ( count < 0 )
            {
                throw new ArgumentOutOfRangeException( "count", count, "Count cannot be negative" );
            }
            if ( !CanWrite )
            {
                throw new NotSupportedException( "The stream does not support writing" );
            }
            if ( _handle == IntPtr.Zero )
            {
                throw new ObjectDisposedException( "PipeStream", "The stream has already been closed" );
            }

            fixed ( byte* pBuffer = buffer )
            {
                uint written = 0;
                ResetOverlapped();

                // When WriteFile returns true, it finished at once and written already holds the
                // byte count.
                if ( !WriteFile( _handle, (IntPtr) ( pBuffer + offset ), (uint) count, ref written, _overlapped ) )
                {
                    int error = Marshal.GetLastWin32Error();
                    if ( error != ERROR_IO_PENDING )
                    {
                        throw new PipeException(
                            error,
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Writing to the pipe '{0}' failed.", this._name ) );
                    }

                    // The same wait as in Read: completion, the abort event, or Timeout, with
                    // completion winning when it is signaled together with the abort.
                    switch ( WaitHandle.WaitAny( new WaitHandle[] { _overlappedEvent, this.abortEvent }, this.Timeout ) )
                    {
                        case 1: // aborted
                            // The pending write is cancelled and waited out before throwing, so
                            // the pinned buffer is no longer in use when the exception leaves this
                            // block.
                            CancelIo( _handle );
                            GetOverlappedResult( _handle, _overlapped, out written, true );
                            throw new PipeException( "Operation aborted." );

                        case WaitHandle.WaitTimeout:
                            CancelIo( _handle );
                            GetOverlappedResult( _handle, _overlapped, out written, true );
                            throw new TimeoutException( "Timeout when writing to pipe." );
                    }

                    if ( !GetOverlappedResult( _handle, _overlapped, out written, false ) )
                    {
                        throw new PipeException( Marshal.GetLastWin32Error(), "GetOverlappedResult failed" );
                    }
                }



                // A short write is an error; for example, 60 bytes written out of a count of 100
                // throws IOException.
                if ( written < count )
                {
                    throw new IOException( "Unable to write entire buffer to stream" );
                }
            }
        }

        #endregion

        #region Seek - not supported for file I/O

        /// <summary>
        /// A pipe is a sequential stream, so there is no position to move to.
        /// </summary>
        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException( "PipeStream doesn't support seeking" );
        }

        #endregion

        #endregion

        #region Timeouts

        /// <summary>
        /// Read and Write use the Timeout property instead of these overrides.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override int WriteTimeout
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion

        /// <summary>
        /// Call this after handing the handle on through GetState, so that disposing this instance
        /// does not close the handle the other owner still uses.
        /// </summary>
        public void ReleaseOwnership()
        {
            _handleOwned = false;
        }

        /// <summary>
        /// The snapshot holds only the handle, peer type, mode and HasClient. A stream built from
        /// it allocates its own OVERLAPPED block and events through Initialize.
        /// </summary>
        public PipeStreamState GetState()
        {
            return new PipeStreamState( _handle, _peerType, _mode, HasClient );
        }
    }
}
