/*
 * Maps a logging source onto Enterprise Library categories and severities so the log writer can
 * decide whether a level is enabled. The constructor asks the backend's options for a category
 * list once and caches it. IsBackendEnabled then pairs those categories with the severity mapped
 * from the level, and asks the writer whether such an entry would be logged.
 */
using PostSharp.Patterns.Diagnostics.Foundation;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.EnterpriseLibrary
{
    /// <summary>
    /// Implementation of <see cref="LoggingTypeSource"/> for Enterprise Library.
    /// </summary>
    public class EnterpriseLibraryLoggingTypeSource : LoggingTypeSource
    {
        public ReadOnlyCollection<string> Categories { get; }

        /// <summary>
        /// Initializes a new <see cref="EnterpriseLibraryLoggingTypeSource"/>.
        /// </summary>
        /// <param name="parent">Parent source (namespace).</param>
        /// <param name="sourceType">Type (if this source represents a type) or <c>null</c> (if this source represents a namespace).</param>
        public EnterpriseLibraryLoggingTypeSource(LoggingNamespaceSource parent, Type sourceType) : base(parent, sourceType?.FullName, sourceType)
        {
            
            // The cast requires the parent's backend to be an EnterpriseLibraryLoggingBackend.
            // Categories are computed only here, so later option changes do not reach an existing
            // source.
            this.Categories = ((EnterpriseLibraryLoggingBackend) parent.Backend).Options.GetCategories(this).ToList().AsReadOnly();
        }

        public virtual IEnumerable<string> GetCategories()
        {
            yield return this.Role;
            // Walks from this source up through every ancestor. The role comes first, then each
            // non-null full name, nearest first; unnamed levels are skipped.
            var cursor = (LoggingNamespaceSource) this;
            while (cursor != null)
            {
                if (cursor.FullName != null)
                {
                    yield return cursor.FullName;
                }
                cursor = cursor.Parent;
            }
        }


        internal static TraceEventType GetSeverity(LogLevel logLevel)
        {

            switch (logLevel)
            {
                case LogLevel.None:
                    // None yields a zero severity, which has no named TraceEventType member.
                    return 0;
                case LogLevel.Trace:
                // Trace and Debug cannot be told apart once mapped.
                case LogLevel.Debug:
                    return TraceEventType.Verbose;
                case LogLevel.Info:
                    return TraceEventType.Information;
                case LogLevel.Warning:
                    return TraceEventType.Warning;
                case LogLevel.Error:
                    return TraceEventType.Error;
                case LogLevel.Critical:
                    return TraceEventType.Critical;
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel));
            }

        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            // The entry is only a probe for the writer's filters; nothing is written.
            return ((EnterpriseLibraryLoggingBackend)this.Backend).LogWriter.ShouldLog(new LogEntry()
            {
                Severity = GetSeverity(level),
                Categories = this.Categories
            });
        }
    }
}
