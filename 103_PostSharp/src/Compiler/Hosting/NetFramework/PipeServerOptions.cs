using System;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal sealed class PipeServerOptions
    {
        /// <summary>
        /// The wait period after which worker threads should stop
        /// to trim the number of running threads to the number near the MaxParallelism
        /// </summary>
        public int WorkerTimeout { get; set; } = 300000; // 5 minutes

        /// <summary>
        /// The period wait for all running threads to finish after the server decides to stop
        /// </summary>
        public int NoThreadRunningWaitPeriod { get; set; } = 15000; // 15 seconds

        /// <summary>
        /// The maximum period to wait for the client to send data after the connection is established.
        /// </summary>
        public int PipeWaitPeriod { get; set; } = 180000; // 3 minutes

        public int HandshakeTimeout { get; set; } = 30000; // 30 s

        /// <summary>
        /// The time a queued request may wait (in ms) before the client is informed
        /// that the request had to wait for a free worker.
        /// </summary>
        public int QueueWaitReportThreshold { get; set; } = 1000;

        /// <summary>
        /// Maximum time the server waits for a valid client connection before
        /// terminating.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes( 15 );

        /// <summary>
        /// Maximum number of threads executing in parallel.
        /// </summary>
        public int MaxParallelism { get; set; } = MaxParallelismHelper.MaxParallelism;
        public IPipeServerActuator Actuator { get; set; }

        public string EndpointDiscriminator { get; set; }
    }
}
