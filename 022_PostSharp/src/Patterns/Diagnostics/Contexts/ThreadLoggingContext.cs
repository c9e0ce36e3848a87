using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Describes the logging context of the current thread.
    /// </summary>
    /// <remarks>
    /// <para>Since PostSharp Logging does not assume synchronous execution, the current logging context cannot be 
    /// known implicitly based on the current thread. The method <see cref="LoggingServices.GetThreadLoggingContext"/> provides
    /// the current thread-level logging context.</para>
    /// </remarks>
    public class ThreadLoggingContext : LoggingContext
    {
        internal UnsafeStringBuilder SyntheticIdStringBuilder
        {
            get
            {
                if ( this.idStringBuilder == null || this.idStringBuilder.Capacity != this.Backend.Options.SyntheticIdMaxLength )
                {
                    this.idStringBuilder = new UnsafeStringBuilder( this.Backend.Options.SyntheticIdMaxLength, false );
                }

                return this.idStringBuilder;
            }
        }

        private readonly EphemeralLoggingContext ephemeralLoggingContext;


        private readonly LogRecordBuilder recordBuilder;

        private UnsafeStringBuilder? idStringBuilder;

        public override string? SyntheticId => null;

        /// <summary>
        /// Gets the thread-local pool of <see cref="SyncLoggingContext"/> objects.
        /// </summary>
        private readonly Stack<SyncMethodLoggingContext> syncLoggingContextPool = new Stack<SyncMethodLoggingContext>(32);

        /// <summary>
        /// Gets the thread-local pool of <see cref="SyncCustomActivityLoggingContext"/> objects.
        /// </summary>
        private readonly Stack<SyncCustomActivityLoggingContext> syncCustomActivityContextPool = new Stack<SyncCustomActivityLoggingContext>(8);

        private readonly List<LoggingContext> contextStack = new List<LoggingContext>(256);

        public ThreadLoggingContext( LoggingBackend backend, LogRecordBuilder recordBuilder )
            : base(backend, LoggingContextKind.Thread)
        {
            if ( backend == null )
            {
                throw new ArgumentNullException( nameof( backend ) );
            }

            if ( recordBuilder == null )
            {
                throw new ArgumentNullException( nameof( recordBuilder ) );
            }

            this.recordBuilder = recordBuilder;
            this.ExecutionContextData = this.Backend.GetEmptyExecutionContextData();
            this.cachedLoggingExecutionContextData = this.ExecutionContextData;
            this.DescriptionBuilder.Append( "Thread Id=" );
            this.DescriptionBuilder.Append( Thread.CurrentThread.ManagedThreadId );

            if ( Thread.CurrentThread.Name != null )
            {
                this.DescriptionBuilder.Append( ", Name =\"" );
                this.DescriptionBuilder.Append( Thread.CurrentThread.Name );
                this.DescriptionBuilder.Append( '"' );
            }

            this.MakeSharable();
            this.ephemeralLoggingContext = backend.CreateEphemeralContext( this );
            this.contextStack.Add( this );
        }

        private LoggingExecutionContextData? cachedLoggingExecutionContextData;

        internal void OnExecutionContextChanged( LoggingExecutionContextData currentData )
        {
            this.cachedLoggingExecutionContextData = currentData;
        }

        internal LoggingExecutionContextData CurrentExecutionContextData => this.cachedLoggingExecutionContextData!;

        /// <summary>
        /// Gets a value indicating whether the current context performs asynchronous activities.
        /// </summary>
        public sealed override bool IsAsync => false;

        /// <summary>
        /// Gets the associated <see cref="ThreadLoggingContext"/>.
        /// </summary>
        public override ThreadLoggingContext ThreadContext => this;

        internal LoggingContext? PushThreadLocalContext( LoggingContext context )
        {
            var previous = this.CurrentThreadLocalContext;
            this.contextStack.Add( context );
            return previous;
        }

        internal void CloseThreadLocalContext( LoggingContext context )
        {
            // Find the context.
            for ( var i = this.contextStack.Count - 1; i >= 0; i-- )
            {
                if ( ReferenceEquals( this.contextStack[i], context ) )
                {
                    for ( var j = this.contextStack.Count - 1; j > i; j-- )
                    {
                        this.contextStack[j].Dispose();
                    }

                    this.contextStack.RemoveAt( i );
                    return;
                }
            }
        }
        
        internal LoggingContext CurrentThreadLocalContext => this.contextStack[this.contextStack.Count - 1];

        internal void BeginLog()
        {
            Debug.Assert( !this.IsLogging, "Reentrancy is not expected at this point." );
            this.IsLogging = true;
        }

        internal void EndLog()
        {
            this.IsLogging = false;
        }

        #region Backend
        /// <summary>
        /// Starts a new record and sets the fields corresponding to an invocation (i.e. record kind, options, identifier
        /// and fields available at the entry of the method.)
        /// </summary>
        /// <param name="context">Logging context for the current record.</param>
        /// <param name="logRecordInfo">Logging record information.</param>
        /// <param name="logMemberInfo">Logging information about the member.</param>
        public LogRecordBuilder GetRecordBuilder( LoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            if ( this.IsLogging )
            {
                return NullRecordBuilder.Instance;
            }

            var recordBuilder = this.recordBuilder;
            recordBuilder.BeginRecord( context, ref logRecordInfo, ref logMemberInfo );
            return recordBuilder;
        }

        /// <summary>
        /// Starts a new custom record.
        /// </summary>
        /// <param name="context">Logging context.</param>
        /// <param name="recordInfo">Custom log record information.</param>
        public LogRecordBuilder GetCustomRecordBuilder( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            if ( this.IsLogging )
            {
                return NullRecordBuilder.Instance;
            }

            var recordBuilder = this.recordBuilder;
            recordBuilder.BeginCustomRecord( context, ref recordInfo );
            return recordBuilder;
        }

        /// <summary>
        /// Gets an ephemeral logging context for the current thread that can be used in case no other context is available.
        /// Since this context is shared, it should not be kept in memory.
        /// </summary>
        /// <param name="parent">Parent context.</param>
        /// <param name="source">Source.</param>
        /// <returns>An <see cref="EphemeralLoggingContext"/> that can be used for a logging activity.</returns>
        internal EphemeralLoggingContext GetEphemeralContext( LoggingContext? parent, LoggingTypeSource source )
        {
            this.ephemeralLoggingContext.Open( parent, source );
            return this.ephemeralLoggingContext;
        }

        #endregion

        #region Context Pools

        /// <summary>
        /// Gets a <see cref="SyncMethodLoggingContext"/> from the thread-local pool.
        /// </summary>
        /// <returns>An <see cref="SyncMethodLoggingContext"/> borrowed from the thread-local pool, if there was one available, otherwise <c>null</c>.</returns>
        internal SyncMethodLoggingContext? GetSyncLoggingContextFromPool()
        {
            if ( this.syncLoggingContextPool.Count > 0 )
            {
                return this.syncLoggingContextPool.Pop();
            }

            return null;
        }

        /// <summary>
        /// Gets a <see cref="SyncCustomActivityLoggingContext"/> from the thread-local pool.
        /// </summary>
        /// <returns>A <see cref="SyncCustomActivityLoggingContext"/> borrowed from the thread-local pool, if there was one available, otherwise <c>null</c>.</returns>
        internal SyncCustomActivityLoggingContext? GetSyncCustomActivityLoggingContextFromPool()
        {
            if ( this.syncCustomActivityContextPool.Count > 0 )
            {
                return this.syncCustomActivityContextPool.Pop();
            }

            return null;
        }

        /// <summary>
        /// Returns a <see cref="SyncMethodLoggingContext"/> back to the thread-local pool.
        /// </summary>
        /// <param name="context">The <see cref="SyncMethodLoggingContext"/> to be returned.</param>
        internal void ReturnToPool( SyncMethodLoggingContext context )
        {
            this.syncLoggingContextPool.Push( context );
        }

        /// <summary>
        /// Returns a <see cref="SyncCustomActivityLoggingContext"/> back to the thread-local pool.
        /// </summary>
        /// <param name="context">The <see cref="SyncCustomActivityLoggingContext"/> to be returned.</param>
        internal void ReturnToPool( SyncCustomActivityLoggingContext context )
        {
            this.syncCustomActivityContextPool.Push( context );
        }

        #endregion

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            this.idStringBuilder?.Dispose();
            this.ephemeralLoggingContext.Dispose();
        }


        internal LoggingContextLocalConfiguration CurrentContextConfiguration
        {
            get
            {
                return this.FallbackToDefaultLocalConfiguration( this.cachedLoggingExecutionContextData!.CurrentVerbosityConfiguration );
            }

            set
            {
                this.Backend.ExecutionContextData = this.cachedLoggingExecutionContextData!.WithConfiguration( value );
            }
        }

        private LoggingContextLocalConfiguration FallbackToDefaultLocalConfiguration( LoggingContextLocalConfiguration? configuration )
        {
            if ( configuration == null || !configuration.IsEnabled )
            {
                return this.Backend.DefaultContextLocalConfiguration;
            }

            return configuration;
        }

        /// <summary>
        /// Gets a value indicating whether the current thread is executing a logging operation.
        /// </summary>
        public bool IsLogging { get; private set; }

        protected override void ToString(StringBuilder stringBuilder) {
            stringBuilder.Append( this.DescriptionBuilder.ToString() );
        }
    }
}
