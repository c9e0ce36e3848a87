// Stands in for Enterprise Library's logging block (Microsoft.Practices.EnterpriseLibrary.Logging: LogWriter,
// LogEntry, Logger), which no package source serves. Members: those the Enterprise Library logging backend (part 012)
// calls. A LogWriter writes the entries whose severity passes its filter to its trace listeners.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// A log entry: a message, its severity and the categories it is written under.
    /// </summary>
    public class LogEntry
    {
        public string Message { get; set; }

        public TraceEventType Severity { get; set; } = TraceEventType.Information;

        public ICollection<string> Categories { get; set; } = new List<string>();

        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;

        public override string ToString()
            => string.Format( CultureInfo.InvariantCulture, "{0} [{1}] {2}", this.Severity, string.Join( ",", this.Categories ), this.Message );
    }

    /// <summary>
    /// Writes log entries to trace listeners.
    /// </summary>
    public class LogWriter : IDisposable
    {
        private readonly List<TraceListener> listeners;

        /// <param name="listeners">The listeners that receive the entries.</param>
        /// <param name="minimalSeverity">The least severe entries that are written.</param>
        public LogWriter( IEnumerable<TraceListener> listeners, TraceEventType minimalSeverity = TraceEventType.Verbose )
        {
            this.listeners = new List<TraceListener>( listeners ?? throw new ArgumentNullException( nameof(listeners) ) );
            this.MinimalSeverity = minimalSeverity;
        }

        public TraceEventType MinimalSeverity { get; }

        /// <summary>
        /// Gets whether an entry passes the filter of the writer (Critical is the most severe, Verbose the least).
        /// </summary>
        public bool ShouldLog( LogEntry entry ) => entry.Severity != 0 && entry.Severity <= this.MinimalSeverity;

        public void Write( LogEntry entry )
        {
            if ( !this.ShouldLog( entry ) )
            {
                return;
            }

            foreach ( var listener in this.listeners )
            {
                listener.TraceEvent( new TraceEventCache(), string.Join( ",", entry.Categories ), entry.Severity, 0, entry.Message );
                listener.Flush();
            }
        }

        public void Dispose()
        {
            foreach ( var listener in this.listeners )
            {
                listener.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the log writer of the application.
    /// </summary>
    public static class Logger
    {
        private static LogWriter writer;

        /// <summary>
        /// Gets the log writer set with <see cref="SetLogWriter"/>.
        /// </summary>
        public static LogWriter Writer => writer ?? throw new InvalidOperationException( "The log writer has not been set. Call Logger.SetLogWriter first." );

        public static void SetLogWriter( LogWriter logWriter ) => writer = logWriter ?? throw new ArgumentNullException( nameof(logWriter) );
    }
}
