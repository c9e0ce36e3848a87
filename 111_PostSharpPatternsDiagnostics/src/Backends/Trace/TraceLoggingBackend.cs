/*
 * Connects text logging to System.Diagnostics.Trace by creating trace categories and record
 * builders and handing its own formatting options to the text base class.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    /// <summary>
    /// Logging backend based on the .NET <see cref="System.Diagnostics.Trace"/> infrastructure.
    /// </summary>
    public class TraceLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// One instance per backend; GetTextFormattingOptions returns it, so edits here affect this
        /// backend's text formatting.
        /// </summary>
        public TraceFormattingOptions FormattingOptions { get; } = new TraceFormattingOptions();

        public TraceLoggingBackend()
        {
        }

        protected override LoggingCategory CreateCategory( LoggingCategoryNamespace parent, string role, System.Type type )
            => new TraceLoggingCategory( parent, role, type );

        public override LogRecordBuilder CreateRecordBuilder()
            => new TraceRecordBuilder( this );

        protected override TextFormattingOptions GetTextFormattingOptions()
            => this.FormattingOptions;
    }
}
