/*
 * Wraps a PipeStream as an endpoint that exchanges PipePacket values through a BinaryReader and a
 * BinaryWriter over that one stream. Static factories build a server end, a client end with open
 * and operation timeouts, or wrap an existing stream. ReadPacket, WritePacket, Disconnect and
 * Dispose all lock on the instance, so they never overlap; Abort takes no lock. A named
 * manual-reset event can also be obtained for the pipe.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Pipe
{
    public class PipeEndpoint : IDisposable
    {


        private readonly BinaryReader reader;
        private readonly BinaryWriter writer;
        private readonly PipeStream stream;


        private PipeEndpoint( PipeStream stream )
        {
            this.stream = stream;
            this.reader = new BinaryReader( stream );
            this.writer = new BinaryWriter( stream );
        }


        public bool HasClient
        {
            get { return this.stream.HasClient; }
        }

        /// <summary>
        /// Opens or creates the named event from UniqueName, unsignaled and manual-reset, so once
        /// set it stays signaled until reset. The access rule grants full control to the current
        /// user's SID. createdNew is discarded, so the caller cannot tell whether it created the
        /// event.
        /// </summary>
        public static EventWaitHandle GetPipeAvailableWaitHandle( PipeEndpointName pipeName )
        {
            string name = pipeName.UniqueName;

            EventWaitHandleSecurity security =
                new EventWaitHandleSecurity();

            EventWaitHandleAccessRule rule =
                new EventWaitHandleAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    EventWaitHandleRights.FullControl, AccessControlType.Allow );

            security.AddAccessRule( rule );

            bool createdNew;
            EventWaitHandle eventWaitHandle = new EventWaitHandle( false, EventResetMode.ManualReset, name,
                                                                   out createdNew, security );

            return eventWaitHandle;
        }


        public bool Listen( ThreadStart readyAction )
        {
            return this.stream.Listen( readyAction );
        }

        public PipePacket ReadPacket()
        {
            // Reads and writes share this lock, so a read that waits for data also holds up any
            // WritePacket on this endpoint.
            lock (this)
                return PipePacket.Read( this.reader );
        }

        public void WritePacket( PipePacket packet )
        {
            lock (this)
            {
                packet.Write( this.writer );
                // Flushing inside the lock pushes the whole packet to the pipe before another
                // writer can start.
                this.writer.Flush();
            }
        }

        public static PipeStream CreateServerPipe( PipeEndpointName pipeName, int writeTimeout )
        {
            PipeStream stream = PipeStream.Create( pipeName.PipeName, PipeStream.ServerMode.Bidirectional );
            return stream;
        }

        public static PipeEndpoint CreateServer( PipeEndpointName pipeName, int writeTimeout )
        {
            PipeStream stream = CreateServerPipe( pipeName, writeTimeout );
            // The timeout is set on the stream after it is created.
            stream.Timeout = writeTimeout;

            return new PipeEndpoint( stream );
        }

        public static PipeEndpoint GetFromPipe( PipeStream pipeStream )
        {
            return new PipeEndpoint( pipeStream );
        }

        public static PipeEndpoint OpenClient( PipeEndpointName pipeName, int openTimeout, int operationTimeout )
        {
            PipeStream stream = new PipeStream( pipeName.PipeName, FileAccess.ReadWrite, openTimeout );
            // openTimeout applies only to opening; operationTimeout then becomes the stream's
            // Timeout.
            stream.Timeout = operationTimeout;
            return new PipeEndpoint( stream );
        }


        public void Disconnect()
        {
            lock (this)
                this.stream.Disconnect();
        }

        public void Dispose()
        {
            lock (this)
                this.stream.Close();
        }

        /// <summary>
        /// Abort bypasses the lock, so it can run while a read or write holds it.
        /// </summary>
        public void Abort()
        {
            this.stream.Abort();
        }
    }
}
