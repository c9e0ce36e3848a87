#region Usings

using System;

#endregion

namespace PostSharp.Patterns.Diagnostics.Backends.Null
{
    /// <summary>
    /// Represents the <see cref="LoggingCategory"/> used by the <see cref="NullLoggingBackend"/>.
    /// </summary>
    internal sealed class NullLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new <see cref="NullLoggingCategory"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingCategoryNamespace"/>, or <b>null</b>.</param>
        /// <param name="role">Logging role.</param>
        /// <param name="type">Associated type.</param>
        public NullLoggingCategory(LoggingCategoryNamespace parent, string role, Type type) : base(parent, role, type)
        {
        }

        /// <summary>
        /// Determines whether custom backends are enabled at a given level. Always returns <b>false</b>
        /// for the <see cref="NullLoggingBackend"/>.
        /// </summary>
        /// <param name="level">Message level that needs to be tested.</param>
        /// <returns><b>true</b> if custom backends of the framework are enabled at that level, otherwise <b>false</b>.</returns>
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return false;
        }
    }
}
