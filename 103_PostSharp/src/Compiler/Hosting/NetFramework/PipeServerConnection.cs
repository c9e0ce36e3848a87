using System.Diagnostics;
using PostSharp.Compiler.Client.Pipe;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    /// <summary>
    /// A pipe connection waiting in the request queue.
    /// </summary>
    internal sealed class PipeServerConnection
    {
        private readonly long queuedTimestamp;

        public PipeServerConnection(PipeStreamState state, PipeStartPacket startPacket)
        {
            this.State = state;
            this.StartPacket = startPacket;
            this.queuedTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Gets the number of milliseconds this connection has waited since it was queued.
        /// </summary>
        public long GetWaitedMilliseconds()
        {
            return (Stopwatch.GetTimestamp() - this.queuedTimestamp) * 1000L / Stopwatch.Frequency;
        }

        /// <summary>
        /// State of a <see cref="PipeStream" />.
        /// </summary>
        public PipeStreamState State { get; }

        /// <summary>
        /// Greeting packet received from the client.
        /// </summary>
        public PipeStartPacket StartPacket { get; }
    }
}
