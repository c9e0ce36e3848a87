/*
 * Extends an iterator logging context with Serilog state by holding one SerilogLoggingContextImpl
 * and forwarding each explicitly implemented ISerilogLoggingContext member to it. The constructor
 * accepts any LoggingBackend and passes it to the base class. The name, description tokens and
 * description properties stay with this context object and are never emptied here.
 */
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using Serilog.Events;
using Serilog.Parsing;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <exclude />
    public class SerilogIteratorLoggingContext : IteratorLoggingContext, ISerilogLoggingContext
    {
        /// <summary>
        /// Holds mutable struct state, so the field must stay writable and be accessed directly.
        /// Otherwise the Name and cached-token writes would go to a copy and be lost.
        /// </summary>
        private SerilogLoggingContextImpl serilogLoggingContextImpl = SerilogLoggingContextImpl.Create();

        /// <exclude />
        public SerilogIteratorLoggingContext( LoggingBackend backend ) : base( backend )
        {
        }

        string ISerilogLoggingContext.Name
        {
            get { return this.serilogLoggingContextImpl.Name; }
            set { this.serilogLoggingContextImpl.Name = value; }
        }

        List<LogEventProperty> ISerilogLoggingContext.DescriptionProperties
        {
            get { return this.serilogLoggingContextImpl.DescriptionProperties; }
        }

        IList<MessageTemplateToken> ISerilogLoggingContext.DescriptionTemplateTokens
        {
            get { return this.serilogLoggingContextImpl.DescriptionTemplateTokens; }
        }

        MessageTemplateToken[] ISerilogLoggingContext.ReadOnlyDescriptionTemplateTokens
        {
            get { return this.serilogLoggingContextImpl.ReadOnlyDescriptionTemplateTokens; }
        }

        void ISerilogLoggingContext.AddDescriptionTemplateTokens(IEnumerable<MessageTemplateToken> tokens)
        {
            this.serilogLoggingContextImpl.AddDescriptionTemplateTokens(tokens);
        }

        void ISerilogLoggingContext.SetCachedDescriptionTemplateTokens(MessageTemplateToken[] tokens)
        {
            this.serilogLoggingContextImpl.SetCachedDescriptionTemplateTokens(tokens);
        }
    }
}
