// The newer logger-factory interface of the role configuration (022's ILoggerFactory3), beside 034's
// LoggingRoleConfiguration (partial).
using System;
using System.Collections.Concurrent;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed partial class LoggingRoleConfiguration : ILoggerFactory3
    {
        private readonly ConcurrentDictionary<string, LoggingAbstractSource> namedSources = new ConcurrentDictionary<string, LoggingAbstractSource>();

        /// <summary>
        /// Gets the abstract source of a source name (records written through the manual logging API with a name).
        /// </summary>
        public LoggingAbstractSource GetAbstractSource( string sourceName )
        {
            var source = this.namedSources.GetOrAdd( sourceName, n => new LoggingAbstractSource( this.Role, n, this.backend ) );

            return source;
        }

        ILogger3 ILoggerFactory3.GetLogger( Type type ) => this.GetAbstractSource( type );

        ILogger3 ILoggerFactory3.GetLogger( string sourceName ) => this.GetAbstractSource( sourceName );
    }
}
