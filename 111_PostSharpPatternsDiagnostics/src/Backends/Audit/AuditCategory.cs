using System;

#pragma warning disable CS0618 // Type or member is obsolete

namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    /// <summary>
    /// Logging category specific to the audit backend.
    /// </summary>
    public class AuditCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new <see cref="AuditCategory"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingCategoryNamespace"/>, or <b>null</b>.</param>
        /// <param name="role">Logging role.</param>
        /// <param name="type">Associated type.</param>
        public AuditCategory(LoggingCategoryNamespace parent, string role, Type type) : base(parent, role, type)
        {
        }

        /// <summary>
        /// Determines whether custom backends are enabled at a given level. Always returns <b>true</b>
        /// for the audit backend.
        /// </summary>
        /// <param name="level">Message level that needs to be tested.</param>
        /// <returns><b>true</b> if custom backends of the framework are enabled at that level, otherwise <b>false</b>.</returns>
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }
    }
}
