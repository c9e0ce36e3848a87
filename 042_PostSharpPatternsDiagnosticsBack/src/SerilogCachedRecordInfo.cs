/*
 * Immutable pair of a parsed Serilog MessageTemplate and its description token array.
 * SerilogLoggingBackend stores these in its cache keyed by a long id and returns them from
 * GetCachedMessageTemplate.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using Serilog.Events;
using Serilog.Parsing;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    internal class SerilogCachedRecordInfo
    {
        public SerilogCachedRecordInfo(MessageTemplate messageTemplate, MessageTemplateToken[] descriptionTemplateTokens)
        {
            this.MessageTemplate = messageTemplate;
            this.DescriptionTemplateTokens = descriptionTemplateTokens;
        }

        public MessageTemplate MessageTemplate { get; }
        public MessageTemplateToken[] DescriptionTemplateTokens { get; }
    }
}
