/*
 * Defines how synthetic identifiers are written. LoggingContext.SyntheticId calls WriteContextId
 * on the backend options' formatter and caches the result.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    public abstract class SyntheticIdFormatter
    {
        public abstract void WriteContextId( UnsafeStringBuilder stringBuilder, LoggingContext context );

        /// <summary>
        /// Writes the identifier of one record under the context.
        /// </summary>
        public abstract void WriteRecordId( UnsafeStringBuilder stringBuilder, LoggingContext context );
    }
}
