/*
 * Routes System.Diagnostics trace output into a Visual Studio output window pane named
 * "Diagnostics" without making tracing callers wait on the pane. The constructor registers the
 * listener with Trace.Listeners, so messages are buffered from then on. Initialize must be called
 * with a service provider to create the pane and start a background writer thread. Write and
 * WriteLine append to a shared buffer under a lock and signal an event. The writer thread swaps
 * the two buffers, sends the filled one to the pane and clears it.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Debug = System.Diagnostics.Debug;

namespace PostSharp.VisualStudio
{
    class DiagnosticPaneTraceListener : TraceListener
    {
        IVsOutputWindowPane pane;


        // Double buffering for extra performance.
        StringBuilder buffer1 = new StringBuilder();
        StringBuilder buffer2 = new StringBuilder();
        readonly object bufferLock = new object();
        /// <summary>
        /// Set whenever buffer1 may hold unwritten text, and reset only by the writer thread while
        /// it holds the lock during a swap.
        /// </summary>
        readonly ManualResetEvent bufferDirtyEvent = new ManualResetEvent(false);

        public DiagnosticPaneTraceListener()
        {
            Trace.Listeners.Add(this);
        }

        public void Initialize( IServiceProvider site )
        {
            IVsOutputWindow outputWindow = (IVsOutputWindow)site.GetService( typeof(SVsOutputWindow) );

            Guid paneGuid = new Guid( "CD69A089-2BBF-4C67-8362-35560BA33FE0" );

            // The two trailing arguments ask for the pane to be visible at creation and not
            // cleared with the solution.
            if (outputWindow.CreatePane(ref paneGuid, "Diagnostics", 1, 0) == ErrorCodes.S_OK)
            {
                outputWindow.GetPane(ref paneGuid, out pane);

                if (pane != null)
                {
                    Thread writerThread = new Thread( WriterThreadMain );
                    writerThread.IsBackground = true;
                    writerThread.Priority = ThreadPriority.BelowNormal;
                    writerThread.Start();
                }
            }

        }

        public override void Write( string message )
        {
            lock ( this.bufferLock )
            {
                this.buffer1.Append( message );
                this.bufferDirtyEvent.Set();
            }
        }

        public override void WriteLine( string message )
        {
            lock ( this.bufferLock )
            {
                this.buffer1.Append( message );
                this.buffer1.Append( Environment.NewLine );
                this.bufferDirtyEvent.Set();
            }
        }

        private void WriterThreadMain()
        {
            while ( true )
            {
                // Wait for the event.
                this.bufferDirtyEvent.WaitOne();

                // Lock the buffer, exchange it and unlock it.
                StringBuilder buffer;
                lock ( this.bufferLock )
                {
                    buffer = this.buffer1;
                    this.buffer1 = this.buffer2;
                    this.buffer2 = buffer;
                    // Resetting inside the lock means any append made after the swap sets the
                    // event again, so new text is never left without a signal.
                    this.bufferDirtyEvent.Reset();
                }

                // Write the buffer.
                try
                {
                    // Called outside the lock, so tracing threads keep appending to the other
                    // buffer during the COM call.
                    this.pane.OutputStringThreadSafe(buffer.ToString());
                }
                catch ( InvalidComObjectException )
                {
                    // COM object was released. Stop the thread.
                    break;
                }

                // Empties the drained buffer, which becomes buffer1 at the next swap.
                buffer.Length = 0;
            }
        }

    }
}
