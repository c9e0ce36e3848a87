/*
 * Pairs a logging context with a local configuration in one immutable value; each With method
 * returns a new copy that replaces one field and keeps the other, so an existing instance never
 * changes.
 */
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics
{
    readonly struct ContextLocalData
    {
        public readonly LoggingContext Context;

        readonly public LoggingContextLocalConfiguration Configuration;

        /// <summary>
        /// The constructor is private, so outside code gets values only from the With methods or
        /// from default, whose fields are both null.
        /// </summary>
        ContextLocalData( LoggingContext context, LoggingContextLocalConfiguration configuration )
        {
            this.Context = context;
            this.Configuration = configuration;
        }

        public ContextLocalData WithContext( LoggingContext newContext )
        {
            return new ContextLocalData( newContext, this.Configuration );
        }

        public ContextLocalData WithConfiguration( LoggingContextLocalConfiguration newConfiguration )
        {
            return new ContextLocalData( this.Context, newConfiguration );
        }
    }
}
