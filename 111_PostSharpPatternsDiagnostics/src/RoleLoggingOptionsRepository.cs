/*
 * Stores logging options per role, with role names matched case-insensitively. Looking up an
 * unknown role creates and keeps a default entry for it. An "Audit" entry with an audit backend
 * exists from construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.Backends.Audit;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class RoleLoggingOptionsRepository : IEnumerable<RoleLoggingOptions>
    {        
        /// <summary>
        /// Because of OrdinalIgnoreCase, "audit" and "AUDIT" reach the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, RoleLoggingOptions> options = new ConcurrentDictionary<string, RoleLoggingOptions>( StringComparer.OrdinalIgnoreCase );

        internal RoleLoggingOptionsRepository()
        {
            this.options.TryAdd("Audit", new RoleLoggingOptions("Audit") { Backend = new AuditBackend() });
        }
        
        public RoleLoggingOptions this[string role]
        {
            get
            {
                // GetOrAdd makes concurrent first lookups of one role share a single stored
                // instance. A losing thread's new options object is discarded.
                return this.options.TryGetValue(role, out var output) ? output : this.options.GetOrAdd( role, new RoleLoggingOptions(role));
            }
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<RoleLoggingOptions> GetEnumerator()
        {
            return options.Values.GetEnumerator();
        }
    }
}
