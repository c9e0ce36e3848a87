/*
 * Collects trace messages from any thread into a text buffer and shows them in a Visual Studio
 * Output window pane set up by Initialize. Write appends one formatted line under a lock, then
 * queues FlushCore through GuiThreadHelper at Background priority. FlushCore swaps the two
 * builders under the same lock, so writers keep appending to one while the filled one is sent to
 * the pane outside the lock.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package
{
    internal class DiagnosticPaneTraceListener : TraceSink
    {
        /// <summary>
        /// Stays null if pane creation fails or after the pane's COM object becomes invalid, and
        /// flushed text is then dropped.
        /// </summary>
        private IVsOutputWindowPane pane;
        private StringBuilder buffer1 = new StringBuilder();
        private StringBuilder buffer2 = new StringBuilder();
        private readonly object bufferLock = new object();

        public void Initialize(IServiceProvider site)
        {
            var outputWindow = (IVsOutputWindow)site.GetService(typeof(SVsOutputWindow));
            var guidPane = new Guid("9ECEE2E6-779C-41C1-9B49-1CB49791D9E6");
            // A nonzero HRESULT means the pane was not created, so pane stays null.
            if (outputWindow.CreatePane(ref guidPane, "PostSharp Tools Diagnostics", 1, 0) != 0)
                return;
            outputWindow.GetPane(ref guidPane, out this.pane);
        }

        public override void TraceError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        public override void TraceInformation(string format, params object[] args)
        {
            Write("Info", format, args);
        }

        public override void TraceInformation(string message)
        {
            Write("Info", message);
        }

        public override void TraceWarning(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        private void Write(string severity, string format, params object[] args)
        {
            lock (this.bufferLock)
            {
                this.buffer1.Append(severity);
                this.buffer1.Append(", ");
                this.buffer1.Append(Thread.CurrentThread.ManagedThreadId);
                this.buffer1.Append(" - ");
                // Without arguments the text is appended verbatim, so braces in a plain message
                // are not parsed as format items.
                if (args != null && args.Length > 0)
                    this.buffer1.AppendFormat(format, args);
                else
                    this.buffer1.Append(format);
                this.buffer1.Append(Environment.NewLine);
            }

            this.Flush();
        }

        private void Flush()
        {
            GuiThreadHelper.BeginInvoke(DispatcherPriority.Background, FlushCore);
        }

        private void FlushCore()
        {
            StringBuilder flushedBuffer;
            lock (this.bufferLock)
            {
                flushedBuffer = this.buffer1;
                // A burst of writes queues several flushes; the ones after the first find the
                // buffer empty and return.
                if (flushedBuffer.Length == 0)
                    return;
                this.buffer1 = this.buffer2;
                this.buffer2 = flushedBuffer;
            }

            try
            {
                if (this.pane != null)
                    this.pane.OutputStringThreadSafe(flushedBuffer.ToString());
                // Cleared after output so it can be swapped back in as buffer1 on a later flush.
                flushedBuffer.Length = 0;
            }
            catch (InvalidComObjectException)
            {
                this.pane = null;
            }
        }
    }
}
