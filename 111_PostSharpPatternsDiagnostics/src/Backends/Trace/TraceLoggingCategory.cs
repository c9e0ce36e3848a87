/*
 * Defines the category type that TraceLoggingBackend creates for each role and type.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Logging category of the <see cref="TraceLoggingBackend"/>.
    /// </summary>
    public class TraceLoggingCategory : LoggingCategory
    {
        public TraceLoggingCategory(LoggingCategoryNamespace parent, string role, System.Type type) : 
            base(parent, role, type)
        {
        }

        /// <summary>
        /// Returns true for every level, so this category applies no backend-side level filter.
        /// </summary>
        protected override bool IsBackendEnabled(LogLevel level)
            => true;
    }
}
