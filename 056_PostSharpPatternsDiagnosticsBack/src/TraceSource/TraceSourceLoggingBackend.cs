using System;
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Runtime;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    ///     Backend for logging via <see cref="System.Diagnostics.TraceSource" />s.
    /// </summary>
    public class TraceSourceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Use singleton sources and weak references to a native trace source.
        /// Ensure that, even if TraceSourceLoggingTypeSource instance is garbage collected,
        /// we keep singleton TraceSource.
        /// Note that this implementation is thread-safe.
        /// </summary>
        private static readonly Dictionary<string, WeakReference> traceSources =
                new Dictionary<string, WeakReference>();

        /// <summary>
        ///     Gets a custom settings object for this backend. 
        /// </summary>
        public TraceSourceLoggingBackendOptions Options { get; } = new TraceSourceLoggingBackendOptions();

        /// <summary>
        /// Parameterless constructor of the <see cref="TraceSourceLoggingBackend"/> class.
        /// </summary>
        public TraceSourceLoggingBackend() { }

        /// <summary>
        /// Gets (or creates a new one) a singleton <see cref="System.Diagnostics.TraceSource"/> for the specified name.
        /// Note that this method is thread-safe.
        /// </summary>
        public static System.Diagnostics.TraceSource GetTraceSource( string name )
        {
            // It's important to keep the lock until the native trace source is created.
            lock ( traceSources )
            {
                if ( traceSources.TryGetValue( name, out WeakReference existingWeakReference ) )
                {
                    var existingTraceSource = (System.Diagnostics.TraceSource) existingWeakReference.Target;
                    if ( existingTraceSource != null )
                        return existingTraceSource;
                }

                var newTraceSource = new System.Diagnostics.TraceSource(name);
                traceSources[name] = new WeakReference( newTraceSource );
                return newTraceSource;
            }
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            return new TraceSourceLoggingTypeSource(parent, type.FullName, type);
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSourceBySourceName( LoggingNamespaceSource parent, string sourceName )
        {
            return new TraceSourceLoggingTypeSource(parent, sourceName);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceSourceLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return Options;
        }
    }
}
