/*
 * Wraps a PipeStream with a BinaryReader and a BinaryWriter so that framed PipePacket objects can
 * be exchanged. Static factories create the server side, wrap an existing stream, or open a client
 * connection. Reads, writes, disconnect, close and abort all lock on the instance, so the stream
 * cannot be closed in the middle of a packet. Cancelling the token given at construction aborts
 * the stream.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeEndpoint : MarshalByRefObject, IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private readonly BinaryReader reader;
        // ReSharper disable once InconsistentNaming
        private readonly BinaryWriter writer;
        private readonly PipeStream stream;

        private PipeEndpoint(PipeStream stream, CancellationToken cancellationToken)
        {
            this.stream = stream;
            this.reader = new BinaryReader(stream);
            this.writer = new BinaryWriter(stream);

            // The stream is assigned before this call, so the callback can use it even if the
            // token is already cancelled and the callback runs immediately. The registration is
            // kept so that Abort can remove it.
            this.cancellationTokenRegistration = cancellationToken.Register(
                () => this.stream.Abort());
        }

        public bool HasClient
        {
            get { return this.stream.HasClient; }
        }

        /// <summary>
        /// The event grants full control to the current Windows user and starts unset when it is
        /// created. If an event with that name exists, it is opened instead. The pipe's unique name
        /// is reused as the event name.
        /// </summary>
        public static EventWaitHandle GetPipeAvailableWaitHandle(PipeEndpointName pipeName)
        {
            string eventName = pipeName.UniqueName;
            var eventSecurity = new EventWaitHandleSecurity();
            var rule =
                new EventWaitHandleAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    EventWaitHandleRights.FullControl, AccessControlType.Allow);
            eventSecurity.AddAccessRule(rule);

            bool created;
            return new EventWaitHandle(false, EventResetMode.ManualReset, eventName, out created, eventSecurity);
        }

        public bool Listen(ThreadStart readyAction)
        {
            return this.stream.Listen(readyAction);
        }

        /// <summary>
        /// Returns null when the pipe ends before a packet starts; see PipePacket.Read.
        /// </summary>
        public PipePacket ReadPacket()
        {
            // Prevent asynchronous disposal here
            lock (this)
            {
                return PipePacket.Read(this.reader);
            }
        }

        public void WritePacket(PipePacket packet)
        {
            // Prevent asynchronous disposal here
            lock (this)
            {
                packet.Write(this.writer);
                this.writer.Flush();
            }
        }

        public static PipeStream CreateServerPipe(PipeEndpointName pipeName, int writeTimeout)
        {
            return PipeStream.Create(pipeName.PipeName, PipeStream.ServerMode.Bidirectional);
        }

        /// <summary>
        /// Unlike CreateServerPipe, this sets the stream's Timeout from writeTimeout before
        /// wrapping it.
        /// </summary>
        public static PipeEndpoint CreateServer(PipeEndpointName pipeName, int writeTimeout,
                                                CancellationToken cancellationToken)
        {
            var stream = CreateServerPipe(pipeName, writeTimeout);
            stream.Timeout = writeTimeout;
            return new PipeEndpoint(stream, cancellationToken);
        }

        public static PipeEndpoint GetFromPipe(PipeStream pipeStream, CancellationToken cancellationToken)
        {
            return new PipeEndpoint(pipeStream, cancellationToken);
        }

        /// <summary>
        /// openTimeout is passed to the stream constructor for the connection. operationTimeout
        /// becomes the stream's Timeout for reads and writes.
        /// </summary>
        public static PipeEndpoint OpenClient(PipeEndpointName pipeName, int openTimeout, int operationTimeout, CancellationToken cancellationToken)
        {
            var stream = new PipeStream(pipeName.PipeName, FileAccess.ReadWrite, openTimeout)
            {
                Timeout = operationTimeout
            };

            return new PipeEndpoint(stream, cancellationToken);
        }

        public void Disconnect()
        {
            // Prevent asynchronous disposal here
            lock (this)
            {
                this.stream.Disconnect();
            }
        }

        /// <summary>
        /// Closes the stream but leaves the cancellation registration in place, unlike Abort.
        /// </summary>
        public void Dispose()
        {
            // Prevent asynchronous disposal here
            lock (this)
            {
                this.stream.Close();
            }
        }

        /// <summary>
        /// Aborts the stream and also removes the cancellation callback, under the same lock as
        /// reads and writes.
        /// </summary>
        public void Abort()
        {
            // Prevent asynchronous disposal here
            lock (this)
            {
                this.stream.Abort();
                this.cancellationTokenRegistration.Dispose();
            }
        }

        /// <summary>
        /// Holds the registration created in the constructor so that Abort can dispose it.
        /// </summary>
        public CancellationTokenRegistration cancellationTokenRegistration { get; set; }
    }
}
