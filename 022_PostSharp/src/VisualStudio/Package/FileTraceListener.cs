/*
 * Writes trace messages as lines to a new log file in the temp folder, named with a fresh GUID so
 * each instance gets its own file. Each trace call funnels into Write, which prefixes the severity
 * and the calling thread's managed ID and flushes after every line; a one-second timer also
 * flushes the same writer.
 */
using System;
using System.IO;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package
{
    [Synchronized]
    internal class FileTraceListener : TraceSink
    {
        [Reference] private readonly StreamWriter writer;
        [Reference] private readonly System.Threading.Timer timer;

        private void OnTimer( object state )
        {
            this.writer.Flush();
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
            this.Write( "Info", message );
        }

        public override void TraceWarning( string format, params object[] args )
        {
            this.Write( "Warning", format, args );
        }

        /// <summary>
        /// Produces lines such as "Warning, 12 - disk full".
        /// </summary>
        private void Write( string severity, string format, params object[] args )
        {
            this.writer.Write( severity );
            this.writer.Write( ", " );
            this.writer.Write( System.Threading.Thread.CurrentThread.ManagedThreadId );
            this.writer.Write( " - " );
            // With no arguments the text is written as is, so a message like "a {0}" keeps its
            // braces.
            if ( args != null && args.Length != 0 )
            {
                this.writer.Write( format, args );
            }
            else
            {
                this.writer.Write( format );
            }
            this.writer.Write( Environment.NewLine );
            this.writer.Flush();
        }

        public FileTraceListener()
        {
            this.writer = File.CreateText( Path.Combine( Path.GetTempPath(), $"PostSharp.VisualStudio-{Guid.NewGuid()}.log" ) );
            // This constructor starts the timer disabled; Change then fires OnTimer after one
            // second and every second after that.
            this.timer = new System.Threading.Timer( this.OnTimer );
            this.timer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }
}
