using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using Serilog.Events;
using Serilog.Parsing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// A logging back-end that redirects log messages to <a href="http://serilog.net">Serilog</a>.
    /// </summary>
    public class SerilogLoggingBackend : TextLoggingBackend
    {
        private readonly global::Serilog.ILogger logger;
        private readonly ConcurrentDictionary<long, SerilogCachedRecordInfo> messageTemplateCache = new ConcurrentDictionary<long, SerilogCachedRecordInfo>();

        /// <summary>
        /// Gets the options.
        /// </summary>
        public SerilogLoggingBackendOptions Options { get; } = new SerilogLoggingBackendOptions();

        /// <summary>
        /// Initializes a new instance of the <see cref="SerilogLoggingBackend"/> class.
        /// </summary>
        /// <param name="logger">The logger to used. If <c>null</c>, the <see cref="global::Serilog.Log.Logger"/> is used.</param>
        public SerilogLoggingBackend(global::Serilog.ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerilogLoggingBackend"/> class.
        /// </summary>
        public SerilogLoggingBackend()
        {
        }

        /// <summary>
        /// Gets the logger used by the backend.
        /// </summary>
        public global::Serilog.ILogger Logger => this.logger ?? global::Serilog.Log.Logger;

        internal SerilogCachedRecordInfo GetCachedMessageTemplate(long id)
        {
            this.messageTemplateCache.TryGetValue( id, out var value );
            return value;
        }

        internal void TryAddCachedMessageTemplate(long id, SerilogCachedRecordInfo template)
        {
            this.messageTemplateCache.TryAdd( id, template );
        }

        /// <summary>
        /// Clears the cache of message templates.
        /// </summary>
        public void ClearMessageTemplateCache()
        {
            this.messageTemplateCache.Clear();
        }

        /// <summary>
        /// Gets the number of cached message templates.
        /// </summary>
        public int MessageTemplateCacheSize => this.messageTemplateCache.Count;

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            return new SerilogLoggingTypeSource(parent, type.FullName, type);
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSourceBySourceName(LoggingNamespaceSource parent, string sourceName)
        {
            return new SerilogLoggingTypeSource(parent, sourceName, null);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new SerilogLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected override AsyncMethodLoggingContext CreateAsyncMethodContext()
        {
            return new SerilogAsyncMethodLoggingContext(this);
        }

        /// <inheritdoc />
        protected override IteratorLoggingContext CreateIteratorContext()
        {
            return new SerilogIteratorLoggingContext(this);
        }

        /// <inheritdoc />
        protected override SyncMethodLoggingContext CreateSyncMethodContext(ThreadLoggingContext threadContext)
        {
            return new SerilogSyncMethodLoggingContext(threadContext);
        }

        /// <inheritdoc />
        protected override SyncCustomActivityLoggingContext CreateSyncCustomActivityContext(ThreadLoggingContext threadContext)
        {
            return new SerilogSyncCustomActivityContext(threadContext);
        }

        /// <inheritdoc />
        protected override AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext()
        {
            return new SerilogAsyncCustomActivityContext(this);
        }

        /// <inheritdoc />
        protected internal override EphemeralLoggingContext CreateEphemeralContext(ThreadLoggingContext threadContext)
        {
            return new SerilogEphemeralLoggingContext(this, threadContext);
        }

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
