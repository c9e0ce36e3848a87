/*
 * Routes System.Diagnostics trace output into a Visual Studio output window pane named
 * "Diagnostics". The constructor registers the listener globally, and Initialize creates the pane
 * and starts a background writer thread. Write and WriteLine append to a shared buffer under a
 * lock and signal an event. The writer thread then swaps the two buffers and sends the swapped-out
 * text to the pane outside the lock.
 */
using System;
using System.Threading;

using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Guid=System.Guid;

namespace PostSharp.VisualStudio
{
    internal class DiagnosticPaneTraceListener : TraceListener
    {
        IVsOutputWindowPane pane;

        StringBuilder buffer1 = new StringBuilder();
        StringBuilder buffer2 = new StringBuilder();

        private readonly object syncRoot = new object();

        /// <summary>
        /// Every append sets this, and it is reset only inside the lock during a swap, so text
        /// appended after a swap signals the writer again.
        /// </summary>
        private readonly ManualResetEvent bufferDirtyEvent = new ManualResetEvent(false);

        public DiagnosticPaneTraceListener()
        {
            Trace.Listeners.Add(this);
        }

        public void Initialize(IServiceProvider site)
        {
            IVsOutputWindow output = (IVsOutputWindow)site.GetService(typeof(SVsOutputWindow));
            Guid guidPane = new Guid("9ECEE2E6-779C-41C1-9B49-1CB49791D9E6");

            // Create the pane.
            if (output.CreatePane(ref guidPane, "Diagnostics", 1, 0) != VSConstants.S_OK)
                return;
            // Retrieve the new pane.
            output.GetPane(ref guidPane, out this.pane);


            if (this.pane == null) return;


            // Background so it never keeps the process alive.
            Thread thread = new Thread(WriterThreadMain) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            thread.Start();
        }

        public override void Write(string message)
        {
            lock ( this.syncRoot )
            {
                this.buffer1.Append(message);
                this.bufferDirtyEvent.Set();
            }
        }

        public override void WriteLine(string message)
        {
            lock ( this.syncRoot )
            {
                this.buffer1.Append(message);
                this.buffer1.Append( Environment.NewLine );
                this.bufferDirtyEvent.Set();
            }
        }

        void WriterThreadMain()
        {
            while (true)
            {
                this.bufferDirtyEvent.WaitOne();

                StringBuilder stringBuilderToWrite;

                lock (this.syncRoot)
                {
                    // Swapping under the lock lets writers keep appending to the other buffer
                    // while the pane call runs unlocked.
                    stringBuilderToWrite = this.buffer1;
                    this.buffer1 = this.buffer2;
                    this.buffer2 = stringBuilderToWrite;

                    this.bufferDirtyEvent.Reset();
                }

                try
                {
                    this.pane.OutputStringThreadSafe(stringBuilderToWrite.ToString());
                }
                catch (InvalidComObjectException)
                {
                    // Once the pane's COM object is gone, the thread exits and nothing more is
                    // written.
                    this.pane = null;
                    break;
                }
                // Emptied before the next swap makes this builder the append target again.
                stringBuilderToWrite.Length = 0;
            }
        }
    }
}
