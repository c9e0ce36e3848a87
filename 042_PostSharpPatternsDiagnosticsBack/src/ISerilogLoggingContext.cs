/*
 * Contract for a Serilog logging context: a settable Name, description properties, and
 * message-template tokens that callers can append to or set from a cached token array.
 */
using Serilog;
using System.Collections.Generic;
using Serilog.Events;
using Serilog.Parsing;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public interface ISerilogLoggingContext
    {
        string Name { get; set; }

        List<LogEventProperty> DescriptionProperties { get; }

        IList<MessageTemplateToken> DescriptionTemplateTokens { get; }

        MessageTemplateToken[] ReadOnlyDescriptionTemplateTokens { get; }

        void AddDescriptionTemplateTokens( IEnumerable<MessageTemplateToken> tokens );

        void SetCachedDescriptionTemplateTokens( MessageTemplateToken[] tokens );
    }
}
