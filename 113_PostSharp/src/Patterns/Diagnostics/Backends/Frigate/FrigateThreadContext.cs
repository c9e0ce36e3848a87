/*
 * Represents one thread's logging context in a Frigate log file. The constructor allocates a page
 * and reserves a ThreadRecord there, registers it with the file, and fills it from the current
 * thread. It then opens a root activity of kind Thread. Later records and strings go into the
 * current page. When the page returns a null address, a new page is allocated and the call is
 * retried once. Extension records are linked to the end of a record's extension chain.
 */
using System.Threading;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal unsafe sealed class FrigateThreadContext : ThreadLoggingContext, IFrigateLoggingContext 
    {
        /// <summary>
        /// The file that pages are allocated from and that the thread record is registered with.
        /// </summary>
        private readonly LogFile file;

        /// <summary>
        /// The page that currently receives records and strings; AllocatePage replaces it when it
        /// runs out of room.
        /// </summary>
        private LogFilePage currentFilePage;
        /// <summary>
        /// A raw view of the reserved thread record, used to write its fields directly in the
        /// constructor.
        /// </summary>
        private readonly ThreadRecord* threadRecord;

        /// <summary>
        /// Gets a pool of <see cref="UnsafeStringBuilder"/>. Those instances are meant to be used strictly
        /// within a single thread and are bound to a <see cref="ThreadLoggingContext"/> instance.
        /// </summary>
        public UnsafeStringBuilderPool StringBuilderPool { get; } = new UnsafeStringBuilderPool( 2048, true, 32 );

        internal UnsafeStringBuilder AdditionalStringBuilder { get; } = new UnsafeStringBuilder( 2048, true );

        public FrigateThreadContext(FrigateLoggingBackend backend, LogRecordBuilder recordBuilder, LogFile file)
            : base(backend, recordBuilder)
        {
            this.file = file;
            this.Backend = backend;
            this.AllocatePage();
            // The thread record is reserved straight from the page that was just allocated,
            // without the retry that ReserveRecord adds.
            this.Thread = this.currentFilePage.ReserveRecord<ThreadRecord>();

            this.file.AddThread( this.Thread );

            this.threadRecord = (ThreadRecord*) this.Thread.Record;

            // The attributes come from whichever thread runs the constructor, so the context
            // describes the thread that creates it.
            Thread thread = System.Threading.Thread.CurrentThread;
            ThreadAttributes attributes = default;

            if ( thread.IsBackground )
                attributes |= ThreadAttributes.IsBackground;

            if ( thread.IsThreadPoolThread ) 
                attributes |= ThreadAttributes.IsPooled;

            // Any apartment state other than STA or MTA leaves both apartment flags cleared.
            switch (thread.GetApartmentState())
            {
                case ApartmentState.STA:
                    attributes |= ThreadAttributes.ApartmentIsSTA;
                    break;

                case ApartmentState.MTA:
                    attributes |= ThreadAttributes.ApartmentIsMTA;
                    break;
            }
            
            this.threadRecord->ThreadAttributes = attributes;
            this.threadRecord->ManagedThreadId = thread.ManagedThreadId;
            // A thread with no name gets the default string reference, because GetString returns
            // early on null.
            this.threadRecord->ThreadName = this.GetString( thread.Name );

            // The root activity is opened only after the record fields are written, and its
            // address is then stored as the record's RootActivity.
            this.contextImpl = new FrigateLoggingContextImpl( this );
            this.contextImpl.Open( ActivityKind.Thread, true );
            this.threadRecord->RootActivity = this.contextImpl.Activity;
        }

        private FrigateLoggingContextImpl contextImpl;

        public FrigateLoggingBackend Backend { get; }

        private void AllocatePage()
        {
            this.currentFilePage = this.file.AllocatePage( false );
        }

        /// <summary>
        /// A null address means the current page has no room. One new page is allocated and the
        /// reservation is tried again; if that also fails, the null address is returned to the
        /// caller unchanged.
        /// </summary>
        public RecordAddress<T> ReserveRecord<T>(int size = 0) where T : struct, ILogFileRecord
        {
            var rva = this.currentFilePage.ReserveRecord<T>( size );
            if ( rva.IsNull )
            {
                this.AllocatePage();
                rva = this.currentFilePage.ReserveRecord<T>( size );
            }

            return rva;
        }

        public RecordAddress<TExtension> ReserveExtension<TExtended, TExtension>(RecordAddress<TExtended> extended)
            where TExtended : struct, ILogFileRecord
            where TExtension : struct, ILogFileRecord

        {
            // The extension is reserved before the chain is walked, so it may sit on a newer page
            // than the record it extends.
            var extension = this.ReserveRecord<TExtension>();

            RecordAddress parent = extended;
            // Follows Header->Extension links from the extended record until it reaches the last
            // record with no extension. The new one is appended there, so repeated calls build a
            // chain in reservation order.
            while (!parent.Header->Extension.IsNull)
            {
                // Each link is resolved within the page of the current parent, using its Rva with
                // RecordKind.Unspecified.
                parent = parent.Page.GetRecordAddress( parent.Header->Extension.Rva, RecordKind.Unspecified );
            }

            parent.Header->Extension = extension;
            return extension;
        }

        /// <summary>
        /// A null string returns a default reference without touching the page; otherwise it uses
        /// the same single retry on a fresh page as ReserveRecord.
        /// </summary>
        public RecordReference<Utf16StringRecord> GetString(string str)
        {
            if (str == null)
                return default;

            var address = this.currentFilePage.GetString( str );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.GetString( str );
            }

            return address;
        }

        /// <summary>
        /// Follows the same null handling and single retry for an UnsafeString.
        /// </summary>
        public RecordReference<Utf16StringRecord> GetString(UnsafeString str)
        {
            if (str is null)
                return default;

            var address = this.currentFilePage.GetString( str );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.GetString( str );
            }

            return address;
        }

        public RecordAddress<ThreadRecord> Thread { get; }

        public override CorrelationCookie CreateCorrelationCookie()
        {
            throw new System.NotSupportedException();
        }

        public override void SetCorrelation(CorrelationCookie correlationCookie)
        {
            throw new System.NotSupportedException();
        }

        void IFrigateLoggingContext.AppendChild(ActivityAddress address, bool addToLogicalContext)
        {
            this.contextImpl.AppendChild(address, addToLogicalContext);
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;
    }
}
