using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JetBrains.Annotations;
using PostSharp.Patterns.Diagnostics.Backends.Audit;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Public API that can be used to configure logging roles.
    /// </summary>
    public sealed class LoggingRoleConfigurationRepository : IEnumerable<LoggingRoleConfiguration>
    {
        private readonly ConcurrentDictionary<string, LoggingRoleConfiguration> options =
            new ConcurrentDictionary<string, LoggingRoleConfiguration>( StringComparer.OrdinalIgnoreCase );

        internal LoggingRoleConfigurationRepository()
        {
            this.options.TryAdd( "Audit", new LoggingRoleConfiguration( "Audit" )
            {
                Backend = new AuditBackend(),
            } );
        }

        /// <summary>
        /// Gets the options for the <see cref="KnownRolesExtensions.Tracing"/> role.
        /// </summary>
        [PublicAPI]
        public LoggingRoleConfiguration Tracing => this["Trace"];

        /// <summary>
        /// Gets the options for the <see cref="KnownRolesExtensions.Caching"/> role.
        /// </summary>
        [PublicAPI]
        public LoggingRoleConfiguration Caching => this["Cache"];

        /// <summary>
        /// Gets the options for the <see cref="KnownRolesExtensions.Custom"/> role.
        /// </summary>
        [PublicAPI]
        public LoggingRoleConfiguration Custom => this["Custom"];

        /// <summary>
        /// Gets the options for the <see cref="KnownRolesExtensions.Audit"/> role.
        /// </summary>
        [PublicAPI]
        public LoggingRoleConfiguration Audit => this["Audit"];

        /// <summary>
        /// Gets the options for the <see cref="KnownRolesExtensions.Meta"/> role.
        /// </summary>
        [PublicAPI]
        public LoggingRoleConfiguration Meta => this["Meta"];

        /// <summary>
        /// Gets the options for a specific role.
        /// </summary>
        /// <param name="role">A role name.</param>
        /// <returns>The <see cref="LoggingRoleConfiguration"/> for the specified role.</returns>
        public LoggingRoleConfiguration this[string role]
        {
            get
            {
                if ( this.options.TryGetValue( role, out var option ) )
                    return option;

                return this.options.GetOrAdd( role, new LoggingRoleConfiguration( role ) );
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public IEnumerator<LoggingRoleConfiguration> GetEnumerator() =>
            this.options.Values.GetEnumerator();
    }
}
