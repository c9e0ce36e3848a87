using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Runtime;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    ///     Backend for logging via <see cref="System.Diagnostics.Trace"/> or any <see cref="TraceListener" />s.
    /// </summary>
    public class TraceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Gets the second-stage <see cref="System.Diagnostics.TraceSource"/> that is used to forward traces to specified listeners. See also <see cref="TraceLoggingBackend.TraceLoggingBackend(IEnumerable{TraceListener}, string)"/> constructor.
        /// </summary>
        internal System.Diagnostics.TraceSource SecondStageSource { get; }

        /// <summary>
        ///     Gets a custom settings object for this backend. 
        /// </summary>
        public TraceLoggingBackendOptions Options { get; } = new TraceLoggingBackendOptions();

        /// <summary>
        /// Parameterless constructor of the <see cref="TraceLoggingBackend"/> class.
        /// </summary>
        public TraceLoggingBackend() { }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TraceLoggingBackend" /> class.
        /// </summary>
        /// <param name="listeners">
        ///     All
        ///     <see cref="TraceListener">
        ///     </see>
        ///     s
        ///     (specified as <see cref="IEnumerable{T}" /> of <see cref="TraceListener" />) 
        ///     where the logged traces should be redirected. Cannot be <see langword="null" />.
        /// </param>
        /// <param name="finalTraceSourceName">Name of the output trace source where the traces will be redirected.</param>
        public TraceLoggingBackend(IEnumerable<TraceListener> listeners, string finalTraceSourceName = "App")
        {
            if (listeners == null)
            {
                throw new ArgumentNullException(nameof(listeners));
            }

            if (string.IsNullOrEmpty(finalTraceSourceName))
            {
                throw new ArgumentNullException(nameof(finalTraceSourceName));
            }

            var traceListeners = listeners.ToArray();

            var traceSource = new System.Diagnostics.TraceSource(finalTraceSourceName, SourceLevels.All);
            traceSource.Listeners.Clear();
            traceSource.Listeners.AddRange(traceListeners);
            this.SecondStageSource = traceSource;
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            return new TraceLoggingTypeSource(parent, type);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return Options;
        }
    }
}
