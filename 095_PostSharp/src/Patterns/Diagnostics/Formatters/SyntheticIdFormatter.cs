using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Base class of the <see cref="LoggingOptions.SyntheticIdFormatter"/> property.
    /// </summary>
    public abstract class SyntheticIdFormatter
    {
        /// <summary>
        /// Serializes the synthetic identifier of a context as a string.
        /// To serialize the synthetic identifier for the next child record, use <see cref="WriteRecordId"/>.
        /// </summary>
        public abstract void WriteContextId(UnsafeStringBuilder stringBuilder, LoggingContext context);

        /// <summary>
        /// Serializes the synthetic identifier of the next log record directly inside a parent context.
        /// For contexts, use <see cref="WriteContextId"/>.
        /// </summary>
        public abstract void WriteRecordId(UnsafeStringBuilder stringBuilder, LoggingContext context);
    }
}
