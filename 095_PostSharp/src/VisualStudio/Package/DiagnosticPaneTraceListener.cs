/*
 * Collects trace messages from any thread into a bounded text buffer and shows them in a Visual
 * Studio output pane. Each Write appends under a lock and, if no flush is queued yet, queues Flush
 * through GuiThreadHelper at background dispatcher priority. Flush swaps the two buffers under the
 * same lock, then writes the filled one outside it, so writers keep appending to the other buffer
 * meanwhile. Initialize must run first to obtain the pane; until then, or after the pane's COM
 * object is gone, flushed text is dropped.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package
{
    internal class DiagnosticPaneTraceListener : TraceSink
    {
        // Size of the string builder. The string builder may shrink as we constantly exchange deux stringbuilder instances
        private const int initialBuilderSize = 65536 + 1024;

        /// <summary>
        /// Write checks this limit before appending, so a buffer can pass it by one entry; the
        /// initial capacity leaves 1024 extra characters for that.
        /// </summary>
        private const int maxBuilderSize = 65536;
        private const string truncatingMessage = "\n(The log is truncated due to too large number of pending messages; this usually occurs during solution load)\n\n";

        private IVsOutputWindowPane pane;
        private readonly object syncRoot = new object();

        private StringBuilder first = new StringBuilder( initialBuilderSize );
        private StringBuilder second = new StringBuilder( initialBuilderSize );
        /// <summary>
        /// Set when a message is dropped; Flush reads and clears it, then writes truncatingMessage
        /// after the buffered text.
        /// </summary>
        private bool isTruncated;

        public void Initialize( IServiceProvider site )
        {
            var _output = (IVsOutputWindow) site.GetService( typeof(SVsOutputWindow) );

            Guid _paneGuid = new Guid( "9ECEE2E6-779C-41C1-9B49-1CB49791D9E6" );

            // Asks for the pane to be initially visible and not cleared with the solution; a
            // nonzero result leaves pane null, so later output is skipped.
            if ( _output.CreatePane( ref _paneGuid, "PostSharp Tools Diagnostics", 1, 0 ) != 0 )
            {
                return;
            }

            _output.GetPane( ref _paneGuid, out this.pane );
        }

        public override void TraceError( string format, params object[] args )
        {
            this.Write( "Error", format, args );
        }

        public override void TraceInformation( string format, params object[] args )
        {
            this.Write( "Info", format, args );
        }

        public override void TraceInformation( string message )
        {
            this.Write( "Info", message, Array.Empty<object>() );
        }

        public override void TraceWarning( string format, params object[] args )
        {
            this.Write( "Warning", format, args );
        }

        private void Write( string severity, string format, params object[] args )
        {
            lock ( this.syncRoot )
            {
                // Once the buffer reaches 65536 characters, further messages are dropped until the
                // next Flush swaps in the empty buffer.
                if ( this.first.Length < maxBuilderSize )
                {
                    this.first.Append( severity );
                    this.first.Append( ", " );
                    // Each entry reads like "Warning, 7 - text", where 7 is the managed id of the
                    // calling thread.
                    this.first.Append( Thread.CurrentThread.ManagedThreadId );
                    this.first.Append( " - " );

                    // Without arguments the text is appended literally, so braces in a plain
                    // message are not parsed as format items.
                    if ( args != null && args.Length > 0 )
                    {
                        this.first.AppendFormat( format, args );
                    }
                    else
                    {
                        this.first.Append( format );
                    }

                    this.first.Append( Environment.NewLine );
                }
                else
                {
                    this.isTruncated = true;
                }

                // Only one flush is queued at a time; Flush clears the flag under the lock, so a
                // message arriving after the swap queues a new one.
                if ( !this.flushPending )
                {
                    this.flushPending = true;

                    GuiThreadHelper.BeginInvoke( DispatcherPriority.Background, this.Flush );

                }
            }
        }

        private volatile bool flushPending;
        private void Flush()
        {
            bool _truncated;

            lock ( this.syncRoot )
            {
                _truncated = this.isTruncated;
                this.isTruncated = false;

                var _buffer = this.first;
                this.first = this.second;
                this.second = _buffer;
                this.flushPending = false;
            }

            try
            {
                // Runs outside the lock; second now holds the text written since the last flush
                // and is emptied afterwards for reuse as the next write buffer.
                this.pane?.OutputStringThreadSafe( this.second.ToString() );
                this.second.Length = 0;
                if ( _truncated )
                {
                    this.pane?.OutputStringThreadSafe( truncatingMessage );
                }
            }
            catch ( InvalidComObjectException )
            {
                // Once the pane's COM object is released, clearing the reference makes every later
                // flush skip output while messages are still collected.
                this.pane = null;
            }
        }
    }
}
