/*
 * Runs one compiler worker thread for the pipe server. The thread first reserves a slot with
 * TryStartWorker, then loops: it takes a queued connection from WaitPipe, reopens the pipe with a
 * longer timeout, builds a PipeServerRequest from the client's arguments, hands it to the actuator
 * and disconnects afterwards. The loop ends when TryStopWorker releases the slot; if an exception
 * escapes instead, RetireWorker releases it. The working flag belongs to the thread and tracks
 * whether it counts toward the server's working thread count.
 */
using System;
using System.Threading;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Platform;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal class PipeServerWorker : MarshalByRefObject
    {
        private Thread thread;
        private readonly PipeServer pipeServer;

        public PipeServerWorker( PipeServer pipeServer )
        {
            this.pipeServer = pipeServer;
        }

        public void Start()
        {
            this.thread = new Thread( this.ThreadMain ) { Name = "PostSharp Worker Thread" };
            this.thread.Start();
        }

        private void ThreadMain()
        {
            // Passed by reference to every server call, so the server keeps it in step with its
            // working counter.
            var working = false;

            // Reserves a running slot. A false result means shutdown or MaxParallelism already
            // reached, and then nothing needs releasing.
            if ( !this.pipeServer.TryStartWorker() )
            {
                // The server is shutting down or already runs enough threads.
                return;
            }

            // True only when Work returns normally, which happens only after TryStopWorker has
            // released the slot.
            var retired = false;

            try
            {
                this.Work( ref working );
                retired = true;
            }
            finally
            {
                if ( !retired )
                {
                    // The worker died because of an unexpected error (not through the
                    // TryStopWorker decision). Release the reservation explicitly
                    // so the counters stay consistent.
                    this.pipeServer.RetireWorker( ref working );
                }
            }
        }

        private void Work( ref bool working )
        {
            // TryStopWorker returns true only during shutdown or when more threads run than
            // MaxParallelism. A null pipe after WorkerTimeout therefore just comes back to this
            // check.
            while ( !this.pipeServer.TryStopWorker( ref working ) )
            {
                FaultInjection.Injector?.Inject( "PipeServerWorker.Work:LoopEntry" );

                try
                {
                    PipeStartPacket startPacket;

                    using ( var pipe = this.WaitPipeWithStartPacket( ref working, out startPacket ) )
                    {
                        if ( pipe != null )
                        {
                            // We have accepted the job for real from this point.
                            working = true;

                            // Switches are read from the raw arguments, while the request gets the
                            // unescaped copy.
                            var parsedArguments = ParseArguments( startPacket.Arguments );

                            try
                            {
                                var request = new PipeServerRequest(
                                    startPacket.WorkingDirectory,
                                    parsedArguments.Path.ToArray(),
                                    UnescapeArguments( startPacket.Arguments ),
                                    parsedArguments.HostConfigurationFile,
                                    parsedArguments.AppDomainKey,
                                    pipe );

                                this.pipeServer.Actuator.Execute( request );
                            }
                            finally
                            {
                                try
                                {
                                    // Runs even when Execute throws. A disconnect error that
                                    // ReportException does not handle is rethrown.
                                    pipe.Disconnect();
                                }
                                catch ( Exception disconnectExceptoin )
                                {
                                    if ( !ExceptionPackagerHelper.ReportException( disconnectExceptoin ) )
                                        throw;
                                }
                            }
                        }
                    }
                }
                catch ( Exception e )
                {
                    // When ReportException returns true, the worker moves to the next request.
                    // Otherwise the exception leaves Work, and ThreadMain retires the worker.
                    if ( !ExceptionPackagerHelper.ReportException( e ) )
                        throw;
                }
            }
        }

        /// <summary>
        /// Drops double quotes and copies the character after a backslash or quote as it is,
        /// keeping the backslash itself. For example, "ab" with its quotes becomes ab, and a\"b
        /// stays a\"b.
        /// </summary>
        private static string[] UnescapeArguments( string[] arguments )
        {
            var values = new string[ arguments.Length ];
            var buffer = new System.Text.StringBuilder();

            for ( var i = 0; i < values.Length; i++ )
            {
                // The buffer is shared across arguments, so it is cleared and the escape state
                // reset for each one.
                buffer.Clear();
                var isEscaping = false;
                var inputString = arguments[ i ];

                for ( var j = 0; j < inputString.Length; j++ )
                {
                    var c = inputString[ j ];

                    if ( isEscaping )
                    {
                        isEscaping = false;
                        buffer.Append( c );
                    }
                    else
                    {
                        if ( c == '\\' || c == '"' )
                        {
                            isEscaping = true;
                        }

                        if ( c != '"' )
                            buffer.Append( c );
                    }
                }

                values[ i ] = buffer.ToString();
            }

            return values;
        }

        private PipeEndpoint WaitPipeWithStartPacket( ref bool working, out PipeStartPacket startPacket )
        {
            startPacket = null;

            // Blocks until a connection is dequeued, shutdown is signalled or WorkerTimeout
            // passes; the server updates working here.
            var connection = this.pipeServer.WaitPipe( ref working );

            if ( connection == null )
                return null;

            // Now that the request is dispatched to this worker, we can have longer timeout for communication, as we are sure the client is about the
            // send data we are waiting for.
            // Timeout PipeWaitPeriod = 3 minutes

            var pipeStream = new PipeStream( connection.State, true ) { Timeout = this.pipeServer.Options.PipeWaitPeriod };
            startPacket = connection.StartPacket;
            var pipe = PipeEndpoint.GetFromPipe( pipeStream, CancellationToken.None );

            // If the request waited for a free worker, make the wait
            // visible for the user.
            var waitedMilliseconds = connection.GetWaitedMilliseconds();

            // With the default threshold of 1000 ms, a request that waited 1500 ms gets a notice
            // and one that waited 200 ms does not. SendNotice logs a failed write instead of
            // throwing.
            if ( waitedMilliseconds >= this.pipeServer.Options.QueueWaitReportThreshold )
            {
                PipeServer.SendNotice(
                    pipe,
                    string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "This request waited {0} ms for a free PostSharp compiler worker.",
                        waitedMilliseconds ) );
            }

            return pipe;
        }

        /// <summary>
        /// Extracts info needed for correct host operation.
        /// </summary>
        /// <param name="arguments">PostSharp command line arguments.</param>
        /// <returns>Structure with extracted info.</returns>
        private static PostSharpArgs ParseArguments( string[] arguments )
        {
            var ret = new PostSharpArgs();

            // Stopping one short of the end makes sure arguments[i + 1] exists for each switch
            // that takes a value. A switch in last position is ignored.
            for ( var i = 0; i < arguments.Length - 1; i++ )
            {
                // Matching ignores case. A later /config or /appDomainKey overwrites an earlier
                // one, while each /path is appended in order.
                if ( string.Equals( arguments[ i ], "/config", StringComparison.OrdinalIgnoreCase ) )
                {
                    ret.HostConfigurationFile = arguments[ i + 1 ];
                    ++i;
                }
                else if ( string.Equals( arguments[ i ], "/buildId", StringComparison.OrdinalIgnoreCase ) )
                {
                    // Any /buildId rejects the whole request, and the exception reaches the catch
                    // in Work.
                    throw new NotSupportedException(
                        $"Solution-wide build is not supported by this version of PostSharp. " );
                }
                else if ( string.Equals( arguments[ i ], "/appDomainKey", StringComparison.OrdinalIgnoreCase ) )
                {
                    ret.AppDomainKey = arguments[ i + 1 ];
                    ++i;
                }
                else if ( string.Equals( arguments[ i ], "/path", StringComparison.OrdinalIgnoreCase ) )
                {
                    ret.Path.Add( arguments[ i + 1 ] );
                    ++i;
                }
            }

            return ret;
        }

        private class PostSharpArgs
        {
            public string HostConfigurationFile;

            public string AppDomainKey;
            public readonly System.Collections.Generic.List<string> Path = new System.Collections.Generic.List<string>();
        }
    }
}
