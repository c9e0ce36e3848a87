/*
 * Maps role names, case-insensitively, to their configurations and creates each one lazily on
 * first access through the indexer. Audit is registered up front with its own AuditBackend,
 * assigned through the Backend setter. Enumeration yields only the roles already created.
 */
using PostSharp.Patterns.Diagnostics.Backends.Audit;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class LoggingRoleConfigurationRepository : IEnumerable<LoggingRoleConfiguration>
    {
        private readonly ConcurrentDictionary<string, LoggingRoleConfiguration> options = new(StringComparer.OrdinalIgnoreCase);

        internal LoggingRoleConfigurationRepository()
        {
            this.options.TryAdd( "Audit", new LoggingRoleConfiguration("Audit") {Backend = new AuditBackend()} );
        }
        /// <summary>
        /// Shortcuts use the indexer, so reading one creates the role on first use; Tracing and
        /// Caching map to the role names "Trace" and "Cache".
        /// </summary>
        public LoggingRoleConfiguration Tracing => this[ "Trace" ];

        public LoggingRoleConfiguration Caching => this[ "Cache" ];

        public LoggingRoleConfiguration Custom => this["Custom"];

        public LoggingRoleConfiguration Audit => this["Audit"];

        public LoggingRoleConfiguration Meta => this[ "Meta" ];


        public LoggingRoleConfiguration this[string role]
        {
            get
            {
                // Checking with TryGetValue first avoids constructing a configuration on the
                // common path; GetOrAdd then returns whichever instance was stored.
                if (this.options.TryGetValue(role, out var config))
                {
                    return config;
                }
                else
                {
                    return this.options.GetOrAdd(role, new LoggingRoleConfiguration(role));
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public IEnumerator<LoggingRoleConfiguration> GetEnumerator() => this.options.Values.GetEnumerator();
    }
}
