/*
 * Wraps a PipeStream with a BinaryReader and BinaryWriter and exchanges whole packets over it. The
 * static factories open a server pipe or a client pipe, or wrap an existing stream, and each
 * endpoint registers with a CancellationToken to abort its stream on cancellation. Reads, writes,
 * disconnects, disposal and abort all take a lock on the endpoint, so they never interleave on the
 * stream.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain use it through a
    /// proxy.
    /// </summary>
    internal sealed class PipeEndpoint : MarshalByRefObject, IDisposable
    {
        private readonly BinaryReader reader;
        private readonly BinaryWriter writer;
        private readonly PipeStream stream;

        private PipeEndpoint( PipeStream stream, CancellationToken cancellationToken )
        {
            this.stream = stream;
            this.reader = new BinaryReader( stream );
            this.writer = new BinaryWriter( stream );
            // Canceling the token aborts the stream, which interrupts a blocked read or write.
            this.cancellationTokenRegistration = cancellationToken.Register( () => this.stream.Abort() );
        }

        public bool HasClient => this.stream.HasClient;

        public bool Listen( ThreadStart readyAction )
        {
            return this.stream.Listen( readyAction );
        }

        /// <summary>
        /// Blocks the current thread until a packet has been received from the pipe.
        /// </summary>
        /// <returns>The packet that has just been received.</returns>
        public PipePacket ReadPacket()
        {
            // The lock is held while the read blocks, so a WritePacket on another thread waits
            // until a packet arrives.
            lock ( this )
            {
                return PipePacket.Read( this.reader );
            }
        }

        public void WritePacket( PipePacket packet )
        {
            lock ( this )
            {
                packet.Write( this.writer );
                // Flushed at once so the peer receives the whole packet without waiting for more
                // data.
                this.writer.Flush();
            }
        }

        /// <summary>
        /// Opens a bidirectional server pipe under the endpoint's pipe name, with writeTimeout as
        /// the stream timeout.
        /// </summary>
        public static PipeStream CreateServerPipe( PipeEndpointName pipeName, int writeTimeout )
        {
            var pipeStream = PipeStream.Create(pipeName.PipeName, PipeStream.ServerMode.Bidirectional);
            pipeStream.Timeout = writeTimeout;

            return pipeStream;
        }

        public static PipeEndpoint CreateServer( PipeEndpointName pipeName, int writeTimeout, CancellationToken cancellationToken)
        {
            var pipeStream = CreateServerPipe( pipeName, writeTimeout );

            pipeStream.Timeout = writeTimeout;

            return new PipeEndpoint(pipeStream, cancellationToken);
        }


        /// <summary>
        /// Wraps a stream already created, for example by CreateServerPipe, tied to the given
        /// token.
        /// </summary>
        public static PipeEndpoint GetFromPipe( PipeStream pipeStream, CancellationToken cancellationToken )
        {
            return new PipeEndpoint( pipeStream, cancellationToken);
        }


        /// <summary>
        /// openTimeout bounds the connection attempt, and operationTimeout becomes the stream
        /// timeout for later reads and writes.
        /// </summary>
        public static PipeEndpoint OpenClient( PipeEndpointName pipeName, int openTimeout, int operationTimeout,
            CancellationToken cancellationToken )
        {
            var stream = new PipeStream( pipeName.PipeName, FileAccess.ReadWrite, openTimeout );
            stream.Timeout = operationTimeout;
            return new PipeEndpoint( stream, cancellationToken );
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
        /// Aborts the stream and removes the cancellation callback under the same lock as the other
        /// operations.
        /// </summary>
        public void Abort()
        {
            lock ( this )
            {
                this.stream.Abort();
                this.cancellationTokenRegistration.Dispose();
            }
        }

        public CancellationTokenRegistration cancellationTokenRegistration { get; set; }
    }
}
