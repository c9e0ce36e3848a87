/*
 * A logging backend that sends records to a binary log file, which it opens at construction and
 * keeps for its whole lifetime. The base logging pipeline calls the factory overrides to get
 * Frigate-specific type sources, record builders and contexts. Each thread context gets its own
 * record builder, and all of them share the one LogFile. Disposing the backend disposes the file
 * after the base cleanup.
 */
using PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Frigate.FileFormat.Access;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    /// <summary>
    /// A backend implementation that writes to a binary log file.
    /// </summary>
    /// <seealso cref="ITextLoggingBackend"/>
    public sealed class FrigateLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Gets options specific to the <see cref="FrigateLoggingBackend"/>.
        /// </summary>
        public FrigateLoggingBackendOptions Options { get; } = new FrigateLoggingBackendOptions();

        internal LogFile File { get; }

        public FrigateLoggingBackend( string path )
        {
            // Both null and empty paths are rejected before any file is created, and both raise
            // ArgumentNullException.
            if ( string.IsNullOrEmpty(path) )
            {
                throw new ArgumentNullException( $"{nameof(path)}" );
            }

            this.File = LogFile.Create(path);
        }
       
        
        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
        {
            return new FrigateTypeSource(parent, type);
        }

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new FrigateLogRecordBuilder(this);
        }

        /// <inheritdoc />
        protected internal override EphemeralLoggingContext CreateEphemeralContext(ThreadLoggingContext threadContext)
        {
            return new FrigateEphemeralContext(this, threadContext);
        }

        protected override AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext()
        {
            return new FrigateAsyncCustomActivityContext(this);
        }

        protected override ThreadLoggingContext CreateThreadContext()
        {
            // The sync method and sync activity contexts below cast their thread context to
            // FrigateThreadContext, so they depend on that context having been created by this
            // method.
            return new FrigateThreadContext(this, this.CreateRecordBuilder(), this.File );
        }

        protected override AsyncMethodLoggingContext CreateAsyncMethodContext()
        {
            return new FrigateAsyncMethodContext(this);
        }

        protected override IteratorLoggingContext CreateIteratorContext()
        {
            return new FrigateIteratorContext(this);
        }

        protected override SyncMethodLoggingContext CreateSyncMethodContext(ThreadLoggingContext threadContext)
        {
            return new FrigateSyncMethodContext((FrigateThreadContext) threadContext);
        }

        protected override SyncCustomActivityLoggingContext CreateSyncCustomActivityContext(ThreadLoggingContext threadContext)
        {
            return new FrigateSyncCustomActivityContext((FrigateThreadContext) threadContext);
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The file is closed whether disposing is true or false, and only after the base
            // cleanup has run.
            this.File.Dispose();
        }

        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            // Hands the base class the Frigate options, so defaults set there, such as IncludeType
            // = false, apply to text formatting.
            return this.Options;
        }
    }
}
