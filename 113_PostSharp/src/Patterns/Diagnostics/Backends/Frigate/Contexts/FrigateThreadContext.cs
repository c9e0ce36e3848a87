/*
 * Per-thread writer for the Frigate log file. It owns a page of the LogFile that is not shared and
 * reserves records and strings on it. When the page returns a null address, it allocates a new
 * page and retries once, and every reserve and write method follows this pattern. The constructor
 * writes the ThreadRecord with the thread's attributes, id and name, registers it with the file,
 * and opens the Thread root activity. Other contexts reach it through Owner.ThreadContext to
 * reserve records, extensions and strings and to borrow string builders.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.RecordBuilders.Messages;
using PostSharp.Patterns.Formatters;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal sealed class FrigateThreadContext : ThreadLoggingContext, IFrigateLoggingContext, IRecordFactory
    {
        private readonly LogFile file;
        /// <summary>
        /// Replaced whenever a write does not fit. Records reserved earlier stay on their old
        /// pages.
        /// </summary>
        private LogFilePage currentFilePage;
        /// <summary>
        /// Points into the first page, which holds the ThreadRecord.
        /// </summary>
        private readonly unsafe ThreadRecord* threadRecord;

        private FrigateLoggingContextImpl contextImpl;

        /// <summary>
        /// Builders borrowed by FrigateLoggingContextImpl to format wait dependencies.
        /// </summary>
        public UnsafeStringBuilderPool StringBuilderPool { get; } = new UnsafeStringBuilderPool( maxSize: 2048, autoExtend: true, initialInstances: 32 );

        internal UnsafeStringBuilder AdditionalStringBuilder { get; } = new UnsafeStringBuilder( maxSize: 2048, autoExtend: true );

        public unsafe FrigateThreadContext(
            FrigateLoggingBackend backend,
            LogRecordBuilder recordBuilder,
            LogFile file )
            : base( backend, recordBuilder )
        {
            this.file = file;
            this.Backend = backend;
            // The first page must exist before the ThreadRecord is reserved. That reservation goes
            // straight to the page, without the retry.
            this.AllocatePage();

            this.Thread = this.currentFilePage.ReserveRecord<ThreadRecord>();
            this.file.AddThread( this.Thread );

            RecordAddress<ThreadRecord> threadRecordAddress = this.Thread;
            this.threadRecord = threadRecordAddress.Value;

            Thread thread = System.Threading.Thread.CurrentThread;

            // Flags are combined. An apartment state other than MTA or STA adds neither flag.
            ThreadAttributes attributes = 0;

            if ( thread.IsBackground )
            {
                attributes |= ThreadAttributes.Background;
            }

            if ( thread.IsThreadPoolThread )
            {
                attributes |= ThreadAttributes.ThreadPool;
            }

            switch ( thread.GetApartmentState() )
            {
                case ApartmentState.MTA:
                    attributes |= ThreadAttributes.MTA;
                    break;

                case ApartmentState.STA:
                    attributes |= ThreadAttributes.STA;
                    break;
            }

            (*this.threadRecord).ThreadAttributes = attributes;
            (*this.threadRecord).ManagedThreadId = thread.ManagedThreadId;
            (*this.threadRecord).ThreadName = this.WriteString( thread.Name );

            // Threads have always a root activity.
            this.contextImpl = new FrigateLoggingContextImpl( this );
            // Must come last: Open reserves through this context and reads Thread, so both the
            // page and the ThreadRecord must already be set.
            this.contextImpl.Open( ActivityKind.Thread, true );
            (*this.threadRecord).RootActivity = this.contextImpl.Activity.Address;
        }

        internal RecordAddress<FormattingStringRecord> GetCachedFormattingString( FormattingStringKey cacheKey )
        {
            // Only the current page's cache is consulted.
            return this.currentFilePage.GetCachedFormattingString( cacheKey );
        }

        public FrigateLoggingBackend Backend { get; }

        private void AllocatePage()
        {
            // Not shared, so only this thread writes to the page.
            this.currentFilePage = this.file.AllocatePage( isShared: false );
        }

        /// <summary>
        /// The optional size is for variable-length records such as WaitAllRecord. If the retry on
        /// a fresh page also fails, its null address is returned as is.
        /// </summary>
        public RecordAddress<T> ReserveRecord<T>( int? size = null ) where T : unmanaged, ILogFileRecord
        {
            var address = this.currentFilePage.ReserveRecord<T>( size );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.ReserveRecord<T>( size );
            }

            return address;
        }

        public RecordAddress<TExtension> ReserveExtension<TExtended, TExtension>( RecordAddress<TExtended> extended )
            where TExtended : unmanaged, ILogFileRecord
            where TExtension : unmanaged, ILogFileRecord
        {
            // The extension goes through the same page-overflow retry and is then linked to the
            // extended record.
            var extension = this.ReserveRecord<TExtension>();
            extended.Extensions.Add( extension );
            return extension;
        }

        internal unsafe RecordAddress<FormattingStringRecord> WriteFormattingString( FormattingStringKey cacheKey, UnsafeString template, System.Collections.Generic.IReadOnlyList<FormattingStringParameterInfo> formattingStringParameters )
        {
            // An empty template writes no record and returns a default address.
            if (template.Length == 0)
            {
                return default;
            }

            var address = this.currentFilePage.WriteFormattingString( cacheKey, template, formattingStringParameters );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.WriteFormattingString( cacheKey, template, formattingStringParameters );
            }

            return address;
        }

        internal unsafe RecordAddress<StringRecord> WriteFormattedString( IntPtr parametersAddress, int parametersLength )
        {
            var address = this.currentFilePage.WriteFormattedString( (byte*) parametersAddress, parametersLength );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.WriteFormattedString( (byte*) parametersAddress, parametersLength );
            }

            return address;
        }

        /// <summary>
        /// Null, as for an unnamed thread's name, gives a default reference and writes nothing.
        /// </summary>
        public RecordAddress<StringRecord> WriteString( string str )
        {
            if ( str == null )
            {
                return default;
            }

            var address = this.currentFilePage.WriteString( str );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.WriteString( str );
            }

            return address;
        }

        public RecordAddress<StringRecord> WriteString( UnsafeString str )
        {
            // The cast compares the reference itself, so no overloaded equality operator is used.
            if ( (object) str == null )
            {
                return default;
            }

            var address = this.currentFilePage.WriteString( str );

            if ( address.IsNull )
            {
                this.AllocatePage();
                address = this.currentFilePage.WriteString( str );
            }

            return address;
        }

        /// <summary>
        /// Assigned once in the constructor, and passed to every activity record opened on this
        /// thread.
        /// </summary>
        public RecordAddress<ThreadRecord> Thread { get; }

        public override CorrelationCookie CreateCorrelationCookie()
        {
            throw new NotSupportedException();
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityModel IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;
    }
}
