using System;
using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// Options for the <see cref="TraceSourceLoggingBackend"/>.
    /// </summary>
    public class TraceSourceLoggingBackendOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// Gets or sets a delegate that returns the name of the <see cref="System.Diagnostics.TraceSource"/>
        /// to use based on the <see cref="LoggingTypeSource"/>.
        /// </summary>
        public Func<TraceSourceLoggingTypeSource, string> GetTraceSourceName { get; set; } = typeSource => typeSource.DisplayFullName;
    }

    /// <summary>
    /// A <see cref="LoggingBackend"/> that emits log messages to classes implementing <see cref="System.Diagnostics.TraceListener"/>.
    /// </summary>
    public class TraceSourceLoggingBackend : TextLoggingBackend
    {
        private static readonly Dictionary<string, WeakReference> traceSources = new Dictionary<string, WeakReference>();

        /// <summary>
        /// Gets the <see cref="TraceSourceLoggingBackendOptions"/> of the current instance.
        /// </summary>
        public TraceSourceLoggingBackendOptions Options { get; } = new TraceSourceLoggingBackendOptions();

        /// <summary>
        /// Gets a <see cref="System.Diagnostics.TraceSource"/> with a given name.
        /// </summary>
        /// <param name="name">Trace source name.</param>
        /// <returns>A <see cref="System.Diagnostics.TraceSource"/> with the given name and shared by the current backend.</returns>
        public static System.Diagnostics.TraceSource GetTraceSource( string name )
        {
            lock ( traceSources )
            {
                if ( traceSources.TryGetValue( name, out var reference ) )
                {
                    if ( reference.Target is System.Diagnostics.TraceSource traceSource )
                    {
                        return traceSource;
                    }
                }

                var newTraceSource = new System.Diagnostics.TraceSource( name );
                traceSources[name] = new WeakReference( newTraceSource );

                return newTraceSource;
            }
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, System.Type type)
        {
            return new TraceSourceLoggingTypeSource(parent, type);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceSourceLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
