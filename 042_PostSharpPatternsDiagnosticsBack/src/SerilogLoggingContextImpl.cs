/*
 * Serilog state shared by all the Serilog logging contexts: a name, description properties, and
 * description template tokens. The tokens come either from a growable list or from a cached array
 * supplied from outside. Once a cached array is set, both token getters return it in place of the
 * list.
 */
using Serilog.Events;
using Serilog.Parsing;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    internal struct SerilogLoggingContextImpl : ISerilogLoggingContext
    {
        private readonly List<MessageTemplateToken> descriptionTemplateTokens;
        private MessageTemplateToken[] cachedDescriptionTemplateTokens;

        /// <summary>
        /// Uses the private constructor so both lists exist. A default(SerilogLoggingContextImpl)
        /// would leave them null, and the add and clear methods would throw.
        /// </summary>
        public static SerilogLoggingContextImpl Create()
        {
            return new SerilogLoggingContextImpl( true );
        }

        public string Name { get; set; }

        private SerilogLoggingContextImpl(bool dummy)
        {
            this.descriptionTemplateTokens = new List<MessageTemplateToken>();
            this.DescriptionProperties = new List<LogEventProperty>();

            this.descriptionTemplateTokens = new List<MessageTemplateToken>();
            this.cachedDescriptionTemplateTokens = null!;
            this.DescriptionProperties = new List<LogEventProperty>();
            this.Name = null!;
        }

        public void SetCachedDescriptionTemplateTokens(MessageTemplateToken[] tokens)
        {
            this.cachedDescriptionTemplateTokens = tokens;
        }

        public List<LogEventProperty> DescriptionProperties { get; }

        public void AddDescriptionTemplateTokens(IEnumerable<MessageTemplateToken> tokens)
        {
            descriptionTemplateTokens.AddRange(tokens);
        }

        public IList<MessageTemplateToken> DescriptionTemplateTokens
            => (IList<MessageTemplateToken>)this.cachedDescriptionTemplateTokens ?? this.descriptionTemplateTokens;

        /// <summary>
        /// Without a cached array, each call copies the list into a new array.
        /// </summary>
        public MessageTemplateToken[] ReadOnlyDescriptionTemplateTokens
            => this.cachedDescriptionTemplateTokens ?? this.descriptionTemplateTokens.ToArray();

        public void Clear()
        {
            this.cachedDescriptionTemplateTokens = null!;
            this.DescriptionProperties.Clear();
            // This runs after the cache is set to null, so it clears the list. Calling Clear
            // through IList on a cached array would throw, because arrays are fixed-size.
            this.DescriptionTemplateTokens.Clear();
        }
    }
}
