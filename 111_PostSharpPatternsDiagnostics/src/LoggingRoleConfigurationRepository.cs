using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.Backends.Audit;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Gives access to <see cref="LoggingRole"/> configurations.
    /// </summary>
    public sealed class LoggingRoleConfigurationRepository : IEnumerable<LoggingRoleConfiguration>
    {
        private readonly ConcurrentDictionary<string, LoggingRoleConfiguration> options =
            new ConcurrentDictionary<string, LoggingRoleConfiguration>(StringComparer.OrdinalIgnoreCase);

        internal LoggingRoleConfigurationRepository()
        {
            this.options.TryAdd("Audit", new LoggingRoleConfiguration( "Audit" )
                                                        {
                                                            Backend = new AuditBackend( )
                                                        });
        }

        /// <summary>
        /// Gets the configuration of the Tracing role.
        /// </summary>
        public LoggingRoleConfiguration Tracing => this["Trace"];

        /// <summary>
        /// Gets the configuration of the Caching role.
        /// </summary>
        public LoggingRoleConfiguration Caching => this["Cache"];

        /// <summary>
        /// Gets the configuration of the Custom role.
        /// </summary>
        public LoggingRoleConfiguration Custom => this["Custom"];


        /// <summary>
        /// Gets the configuration of the Audit role.
        /// </summary>
        [Obsolete("This feature has been moved to the sample PostSharp.Samples.Logging.Audit.")]
        public LoggingRoleConfiguration Audit => this["Audit"];


        /// <summary>
        /// Gets the configuration of the local Meta role.
        /// </summary>
        public LoggingRoleConfiguration Meta => this["Meta"];
        
        /// <summary>
        /// Gets the configuration of given role.
        /// </summary>
        /// <param name="role">The role name.</param>
        /// <returns>The configuration of the logging <paramref name="role"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="role"/> is <b>null</b>.</exception>
        public LoggingRoleConfiguration this[string role]
        {
            get
            {
                if ( this.options.TryGetValue( role, out var roleConfiguration ) )
                {
                    return roleConfiguration;
                }

                return this.options.GetOrAdd( role, new LoggingRoleConfiguration( role ) );
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Gets a sequence of all <see cref="LoggingRoleConfiguration"/> configured so far.
        /// </summary>
        public IEnumerator<LoggingRoleConfiguration> GetEnumerator()
        {
            return this.options.Values.GetEnumerator();
        }
    }
}
