/*
 * Wraps a PipeStream with a BinaryReader and BinaryWriter so that each side of a named pipe can
 * exchange PipePacket objects. Static factories build an endpoint as a server on a named pipe, as
 * a client opening a pipe by name, or from a stream the caller already has. CreateServer and
 * OpenClient set the stream's Timeout before wrapping it. ReadPacket, WritePacket, Disconnect and
 * Dispose all lock on the endpoint instance, so they never overlap one another, while Abort takes
 * no lock. A separate static helper returns a named manual-reset event keyed by the pipe's
 * UniqueName.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using PipeAccessRights = System.IO.Pipes.PipeAccessRights;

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

        public static EventWaitHandle GetPipeAvailableWaitHandle( PipeEndpointName pipeName )
        {
            string name = pipeName.UniqueName;

            EventWaitHandleSecurity security = new EventWaitHandleSecurity();

            // Granting the current user full control over the event.
            System.Security.Principal.SecurityIdentifier id = WindowsIdentity.GetCurrent().User;
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule( id, EventWaitHandleRights.FullControl, AccessControlType.Allow );
            security.AddAccessRule( rule );

            bool createdNewHandle;

            // Opens the named event if it already exists, or creates it unsignaled. The
            // createdNewHandle result is discarded, so the caller can't tell which happened, and
            // the access rule is applied only when the event is created.
            return new EventWaitHandle( false, EventResetMode.ManualReset, name, out createdNewHandle, security );
        }

        public bool Listen( ThreadStart readyAction )
        {
            return stream.Listen( readyAction );
        }

        public PipePacket ReadPacket()
        {
            // Reads share the lock with writes, so a read and a write never run at the same time
            // on one endpoint.
            lock ( this )
            {
                return PipePacket.Read( this.reader );
            }
        }

        public void WritePacket( PipePacket packet )
        {
            // Holding the lock across both Write and Flush keeps each packet's bytes contiguous
            // and sends them before another writer can start.
            lock ( this )
            {
                packet.Write( this.writer );
                this.writer.Flush();
            }
        }

        public static PipeStream CreateServerPipe( PipeEndpointName pipeName, int writeTimeout )
        {
            return PipeStream.Create( pipeName.PipeName,
                              PipeStream.ServerMode.Bidirectional );

        }

        public static PipeEndpoint CreateServer( PipeEndpointName pipeName, int writeTimeout )
        {
            PipeStream pipeStream = CreateServerPipe( pipeName, writeTimeout );

            pipeStream.Timeout = writeTimeout;

            return new PipeEndpoint( pipeStream );
        }

        public static PipeEndpoint GetFromPipe( PipeStream pipeStream )
        {
            return new PipeEndpoint( pipeStream );
        }

        public static PipeEndpoint OpenClient( PipeEndpointName pipeName, int openTimeout, int operationTimeout )
        {
            PipeStream pipeStream = new PipeStream( pipeName.PipeName, FileAccess.ReadWrite, openTimeout );

            pipeStream.Timeout = operationTimeout;

            return new PipeEndpoint( pipeStream );
        }

        public void Disconnect()
        {
            lock ( this )
            {
                this.stream.Disconnect();
            }
        }

        public void Dispose()
        {
            lock ( this )
            {
                this.stream.Close();
            }
        }

        /// <summary>
        /// Abort takes no lock, so it doesn't wait behind a thread that holds the lock while
        /// blocked in ReadPacket or WritePacket.
        /// </summary>
        public void Abort()
        {
            this.stream.Abort();
        }
    }
}
