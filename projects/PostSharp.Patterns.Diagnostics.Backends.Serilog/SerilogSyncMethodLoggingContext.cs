// The synchronous counterpart of the part's Serilog contexts (part 042), which SerilogLoggingBackend creates and no
// part holds.
using PostSharp.Patterns.Diagnostics.Contexts;
using Serilog.Events;
using Serilog.Parsing;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// A synchronous method context carrying Serilog description state. Every
    /// ISerilogLoggingContext member delegates to a per-instance SerilogLoggingContextImpl.
    /// </summary>
    public class SerilogSyncMethodLoggingContext : SyncMethodLoggingContext, ISerilogLoggingContext
    {
        /// <summary>
        /// Each method context gets its own state object from Create, so descriptions of different
        /// contexts do not share properties.
        /// </summary>
        private SerilogLoggingContextImpl serilogLoggingContextImpl = SerilogLoggingContextImpl.Create();

        public SerilogSyncMethodLoggingContext( ThreadLoggingContext threadContext ) : base( threadContext )
        {
        }

        protected override void Dispose( bool disposing )
        {
            // Serilog state is cleared first, then the base class finishes disposing the context.
            this.serilogLoggingContextImpl.Clear();
            base.Dispose( disposing );
        }

        /// <summary>
        /// Explicit interface members: only callers holding an ISerilogLoggingContext, such as the
        /// record builder's cast, can reach them.
        /// </summary>
        string ISerilogLoggingContext.Name
        {
            get { return this.serilogLoggingContextImpl.Name; }
            set { this.serilogLoggingContextImpl.Name = value; }
        }

        List<LogEventProperty> ISerilogLoggingContext.DescriptionProperties
        {
            // The same list receives properties bound while this context's description is built.
            // It is read again whenever a record appends the description.
            get { return this.serilogLoggingContextImpl.DescriptionProperties; }
        }

        IList<MessageTemplateToken> ISerilogLoggingContext.DescriptionTemplateTokens
        {
            get { return this.serilogLoggingContextImpl.DescriptionTemplateTokens; }
        }

        MessageTemplateToken[] ISerilogLoggingContext.ReadOnlyDescriptionTemplateTokens
        {
            // The read-only and cached token arrays are kept by the state object, and these
            // members simply pass through.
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
