/*
 * Gives an asynchronous custom-activity logging context the Serilog-specific state it needs. It
 * holds one SerilogLoggingContextImpl and forwards every ISerilogLoggingContext member to it. The
 * interface members are implemented explicitly, so callers reach them only through an
 * ISerilogLoggingContext reference. The name, tokens and properties stay with this context object
 * for as long as it exists.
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
    public class SerilogAsyncCustomActivityContext : AsyncCustomActivityLoggingContext, ISerilogLoggingContext
    {
        /// <summary>
        /// This is a mutable struct kept in a writable field, so each forwarding member below works
        /// on the field itself. Setting Name or the cached tokens therefore sticks. If the field
        /// were readonly, or copied into a local, those writes would land on a copy and be lost.
        /// </summary>
        private SerilogLoggingContextImpl serilogLoggingContextImpl = SerilogLoggingContextImpl.Create();

        /// <exclude />
        public SerilogAsyncCustomActivityContext(SerilogLoggingBackend backend) : base(backend)
        {            
        }

        string ISerilogLoggingContext.Name
        {
            get { return serilogLoggingContextImpl.Name; }
            set { serilogLoggingContextImpl.Name = value; }
        }

        List<LogEventProperty> ISerilogLoggingContext.DescriptionProperties
        {
            get { return serilogLoggingContextImpl.DescriptionProperties; }
        }

        IList<MessageTemplateToken> ISerilogLoggingContext.DescriptionTemplateTokens
        {
            get { return serilogLoggingContextImpl.DescriptionTemplateTokens; }
        }

        MessageTemplateToken[] ISerilogLoggingContext.ReadOnlyDescriptionTemplateTokens
        {
            get { return serilogLoggingContextImpl.ReadOnlyDescriptionTemplateTokens; }
        }

        void ISerilogLoggingContext.AddDescriptionTemplateTokens(IEnumerable<MessageTemplateToken> tokens )
        {
            serilogLoggingContextImpl.AddDescriptionTemplateTokens(tokens);
        }

        void ISerilogLoggingContext.SetCachedDescriptionTemplateTokens(MessageTemplateToken[] tokens)
        {
            serilogLoggingContextImpl.SetCachedDescriptionTemplateTokens(tokens);
        }
    }
}
