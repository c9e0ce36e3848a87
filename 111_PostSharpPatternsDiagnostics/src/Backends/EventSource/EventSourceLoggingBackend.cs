/*
 * Connects the text logging pipeline to one PostSharpEventSource given at construction: categories
 * it creates ask that source whether a level is enabled, and text formatting uses the options
 * object held by the backend.
 */
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceLoggingBackend : TextLoggingBackend
    {

        public PostSharpEventSource EventSource { get; }

        public EventSourceFormattingOptions FormattingOptions { get; } = new EventSourceFormattingOptions();

        public EventSourceLoggingBackend(PostSharpEventSource eventSource)
        {
            this.EventSource = eventSource;
        }

        protected override LoggingCategory CreateCategory(LoggingCategoryNamespace parent, string role, System.Type type)
        {
            return new EventSourceLoggingCategory(parent, role, type);
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            // Each call returns a new builder, and every builder writes to the same event source.
            return new EventSourceRecordBuilder(this.EventSource, this);
        }

        protected override TextFormattingOptions GetTextFormattingOptions()
        {
            return this.FormattingOptions;
        }
    }
}
