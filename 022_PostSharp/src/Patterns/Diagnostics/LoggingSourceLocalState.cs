/*
 * Pairs a thread's logging context with a type's logging source, so callers can ask whether a
 * level should be logged and can reach that source's backend.
 */
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics
{
    public struct LoggingSourceLocalState
    {
        private readonly ThreadLoggingContext threadContext;
        private readonly LoggingTypeSource typeSource;

        internal ThreadLoggingContext ThreadContext => this.threadContext;
        
        public LoggingTypeSource Source => this.typeSource;

        /// <summary>
        /// True only when a source is set, that source enables the level, and the thread is not
        /// already logging, so nested logging calls report disabled.
        /// </summary>
        public bool IsEnabled( LogLevel level )
        {
            return this.Source != null && this.Source.IsEnabled( level ) && !this.ThreadContext.IsLogging;
        }


        public LoggingBackend Backend
        {
            get { return this.Source.Backend; }
        }

        internal LoggingSourceLocalState( ThreadLoggingContext threadContext, LoggingTypeSource typeSource )
        {
            this.threadContext = threadContext;
            this.typeSource = typeSource;
        }
    }
}
