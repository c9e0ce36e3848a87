/*
 * Routes logging into System.Diagnostics.TraceSource objects, creating a
 * TraceSourceLoggingTypeSource per type and a TraceSourceLogRecordBuilder per record. A static,
 * lock-guarded cache maps names to weakly held TraceSource instances, so type sources asking for
 * the same name share one instance while it is still referenced.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.TraceSource
{
    /// <summary>
    /// A logging backend that writes into a <see cref="System.Diagnostics.TraceSource"/>.
    /// </summary>
    public class TraceSourceLoggingBackend : TextLoggingBackend
    {
        public TraceSourceLoggingBackendOptions Options { get; } = new TraceSourceLoggingBackendOptions();

        /// <summary>
        /// Weak references let a TraceSource be collected once nothing else refers to it; this
        /// dictionary is shared by every backend instance.
        /// </summary>
        private static readonly Dictionary<string, System.WeakReference> traceSources = new Dictionary<string, System.WeakReference>();

        public static System.Diagnostics.TraceSource GetTraceSource( string name )
        {
            lock ( traceSources )
            {
                System.WeakReference weakReference;
                if ( traceSources.TryGetValue( name, out weakReference ) )
                {
                    var traceSource = (System.Diagnostics.TraceSource) weakReference.Target;
                    // A collected target leaves a dead entry, which is removed so that a new
                    // TraceSource is built under the same name.
                    if ( traceSource != null )
                    {
                        return traceSource;
                    }
                    else
                    {
                        traceSources.Remove( name );
                    }
                }

                // Two calls with the same name while the first result is alive return the same
                // object; after it is collected, a new instance replaces the entry.
                var newTraceSource = new System.Diagnostics.TraceSource( name );
                traceSources[name] = new System.WeakReference( newTraceSource );
                return newTraceSource;
            }
        }

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, System.Type type )
        {
            return new TraceSourceLoggingTypeSource( parent, type );
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceSourceLogRecordBuilder( this );
        }

        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
