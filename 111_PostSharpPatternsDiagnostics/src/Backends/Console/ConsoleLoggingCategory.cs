#region Usings

using System;

#endregion

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Logging category specific to the <see cref="ConsoleLoggingBackend"/>.
    /// </summary>
    public class ConsoleLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a new <see cref="ConsoleLoggingCategory"/>.
        /// </summary>
        /// <param name="parent">Parent <see cref="LoggingCategoryNamespace"/>, or <b>null</b>.</param>
        /// <param name="role">Logging role.</param>
        /// <param name="type">Associated type.</param>
        public ConsoleLoggingCategory(LoggingCategoryNamespace parent, string role, Type type) : base(parent, role, type)
        {
        }

        /// <summary>
        /// Determines whether custom backends are enabled at a given level. Always returns <b>true</b>
        /// for the <see cref="ConsoleLoggingBackend"/>.
        /// </summary>
        /// <param name="level">Message level that needs to be tested.</param>
        /// <returns><b>true</b> if custom backends of the framework are enabled at that level, otherwise <b>false</b>.</returns>
        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }
    }
}
