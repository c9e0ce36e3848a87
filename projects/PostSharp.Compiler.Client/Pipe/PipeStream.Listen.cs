using System.Runtime.InteropServices;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    // The server-side accept that PipeEndpoint.Listen calls; the rest of the class is in the part file.
    public partial class PipeStream
    {
        /// <summary>
        /// Waits for a client to connect to this server-side pipe. <paramref name="readyAction"/> runs once the
        /// pipe is listening. Returns <c>false</c> if the wait was aborted.
        /// </summary>
        public bool Listen( ThreadStart readyAction )
        {
            if ( _peerType != PipeStreamMode.Server )
            {
                throw new PipeException( "Listen() is only for server-side streams" );
            }

            ResetOverlapped();

            if ( !ConnectNamedPipe( _handle, _overlapped ) )
            {
                int error = Marshal.GetLastWin32Error();

                if ( error == ERROR_PIPE_CONNECTED )
                {
                    readyAction?.Invoke();
                    HasClient = true;
                    return true;
                }

                if ( error != ERROR_IO_PENDING )
                {
                    throw new PipeException( error, "ConnectNamedPipe failed" );
                }

                readyAction?.Invoke();

                if ( WaitHandle.WaitAny( new WaitHandle[] { _overlappedEvent, this.abortEvent } ) != 0 )
                {
                    CancelIo( _handle );
                    GetOverlappedResult( _handle, _overlapped, out _, true );
                    return false;
                }

                if ( !GetOverlappedResult( _handle, _overlapped, out _, false ) )
                {
                    throw new PipeException( Marshal.GetLastWin32Error(), "GetOverlappedResult failed" );
                }
            }
            else
            {
                readyAction?.Invoke();
            }

            HasClient = true;
            return true;
        }
    }
}
