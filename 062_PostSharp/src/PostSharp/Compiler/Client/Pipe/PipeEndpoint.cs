/*
 * Wraps a PipeStream with a BinaryReader and a BinaryWriter and exchanges whole PipePacket frames
 * over it, one operation at a time under a shared lock. The static factories create a server-side
 * stream, adopt an existing stream, or open the client side. Every instance registers its
 * cancellation token, so cancelling aborts the stream.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed partial class PipeEndpoint : MarshalByRefObject, IDisposable
    {
        private readonly BinaryReader reader;
        private readonly BinaryWriter writer;
        private readonly PipeStream stream;
        /// <summary>
        /// Lock that serializes ReadPacket, WritePacket, Disconnect, Dispose and Abort, so a packet
        /// frame never interleaves with another operation on the same endpoint.
        /// </summary>
        private readonly object sync = new object();

        private PipeEndpoint( PipeStream stream, CancellationToken cancellationToken )
        {
            this.stream = stream;
            this.reader = new BinaryReader( stream );
            this.writer = new BinaryWriter( stream );

            // Cancellation aborts the underlying stream from the token's callback; the
            // registration is kept so that Abort can remove it.
            this.cancellationTokenRegistration = cancellationToken.Register( () => {
                this.stream.Abort();
            } );
        }

        public bool HasClient
        {
            // Also reports true when there is no stream.
            get { return this.stream == null || this.stream.HasClient; }
        }

        public bool Listen( ThreadStart readyAction )
        {
            return this.stream.Listen( readyAction );
        }

        /// <summary>
        /// Returns null when PipePacket.Read treats the peer as gone, for example on a timeout or
        /// end of stream before a frame starts.
        /// </summary>
        public PipePacket ReadPacket()
        {
            lock ( this.sync )
            {
                return PipePacket.Read( this.reader );
            }
        }

        public void WritePacket( PipePacket packet )
        {
            lock ( this.sync )
            {
                // The complete frame is flushed before the lock is released.
                packet.Write( this.writer );
                this.writer.Flush();
            }
        }

        public static PipeStream CreateServerPipe( PipeEndpointName pipeName, int writeTimeout)
        {
            var pipeServerStream = PipeStream.Create(
                pipeName.PipeName, PipeStream.ServerMode.Bidirectional
            );
            pipeServerStream.Timeout = writeTimeout;

            return pipeServerStream;
        }

        public static PipeEndpoint CreateServer( PipeEndpointName pipeName, int writeTimeout, CancellationToken cancellationToken)
        {
            var pipeServerStream = CreateServerPipe(pipeName, writeTimeout);
            pipeServerStream.Timeout = writeTimeout;
            return new PipeEndpoint(pipeServerStream, cancellationToken );
        }

        public static PipeEndpoint GetFromPipe( PipeStream pipeStream, CancellationToken cancellationToken )
        {
            return new PipeEndpoint( pipeStream, cancellationToken );
        }
        
        /// <summary>
        /// openTimeout limits opening the pipe, and operationTimeout becomes the stream's Timeout
        /// for later reads and writes; PipeClient passes -1 for the latter.
        /// </summary>
        public static PipeEndpoint OpenClient(PipeEndpointName pipeName, int openTimeout, int operationTimeout, CancellationToken cancellationToken )
        {
            var pipeStream = new PipeStream( pipeName.PipeName, FileAccess.ReadWrite, openTimeout )
                             {
                                 Timeout = operationTimeout
                             };
            
            return new PipeEndpoint( pipeStream, cancellationToken );
        }

        public void Disconnect()
        {
            lock ( this.sync )
            {
                this.stream.Disconnect();
            }
        }

        public void Dispose()
        {
            lock ( this.sync )
            {
                // Closes the stream before disposing the reader and writer that wrap it.
                this.stream.Close();
                this.reader.Dispose();
                this.writer.Dispose();
            }
        }

        public void Abort()
        {
            lock (this.sync)
            {
                this.stream.Abort();
                // Removes the cancellation callback after aborting, so a later cancellation no
                // longer touches this stream.
                this.cancellationTokenRegistration.Dispose();
            }
        }

        public CancellationTokenRegistration cancellationTokenRegistration { get; set; }
    }
}
