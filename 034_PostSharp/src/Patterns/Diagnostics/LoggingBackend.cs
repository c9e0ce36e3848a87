/*
 * Serves as the base of every logging back-end, owning the per-thread and per-async-flow logging
 * state and the factories for each kind of logging context. Each thread gets a lazily built
 * ThreadLoggingContext. An AsyncLocal carries execution-context data, and its change callback
 * keeps that thread context in step and counts how many non-default context-local configurations
 * are live, so configuration lookups can skip the thread when there are none. The Open*Context
 * methods take a pooled or new context, open it and return it, and async custom activities also
 * hook the await instrumentation events so their contexts are suspended and resumed around awaits.
 * A status field, moved by compare-and-swap loops, drives enabling, disabling and disposal, and
 * enabling and disabling refresh every registered verbosity configuration.
 */
using JetBrains.Annotations;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Abstract class inherited by all logging back-ends.
    /// </summary>
    [HasInherited]
    public abstract partial class LoggingBackend : IDisposable
    {
        #region Optimization fields

        /// <summary>
        /// Holds, per suspended async call, the async custom activity contexts that
        /// OnAsyncMethodSuspended suspended, innermost first, until OnAsyncMethodResumed resumes
        /// them and removes the entry.
        /// </summary>
        private readonly ConcurrentDictionary<AsyncCallId, List<AsyncCustomActivityLoggingContext>>
            asyncCallIdToSuspendedContextsMap = new ConcurrentDictionary<AsyncCallId, List<AsyncCustomActivityLoggingContext>>();

        /// <summary>
        /// Registered verbosity configurations keyed by their Id. Weak references let a
        /// configuration be collected even while registered; RefreshSources skips entries whose
        /// target is gone.
        /// </summary>
        private readonly ConcurrentDictionary<long, WeakReference> verbosityConfigurations =
            new ConcurrentDictionary<long, WeakReference>();

        /// <summary>
        /// One ThreadLoggingContext per thread, created on first access through
        /// CreateThreadContext.
        /// </summary>
        private readonly ThreadLocal<ThreadLoggingContext> currentThreadContext;

        /// <summary>
        /// Created lazily by ContextStringBuilderPool; stays null if never requested, which is why
        /// Dispose uses a null-conditional call.
        /// </summary>
        private UnsafeStringBuilderPool contextStringBuilderPool;
        /// <summary>
        /// Number of async custom activity contexts opened, read and written only under
        /// customAsyncContextCountSync. While it is above zero, the await events stay subscribed.
        /// </summary>
        private int customAsyncContextCount;
        /// <summary>
        /// Holds one of the Status constants. Its default value 0 is Status.Enabled, so a new
        /// backend starts enabled without any call to Enable.
        /// </summary>
        private volatile int status;
        /// <summary>
        /// Count of execution-context flows whose current configuration is non-null and not the
        /// default. Maintained with Interlocked by TrackActiveContextConfigurations and read by
        /// IsConfigurationContextSensitive.
        /// </summary>
        private volatile int activeContextConfigurationCount;


        /// <summary>
        /// Values for the status field. Disabling, Enabling and Disposing are transitional states
        /// held while one thread performs the change; the other states are resting states.
        /// </summary>
        private static class Status
        {
            public const int Enabled = 0;
            public const int Disabling = 1;
            public const int Disabled = 2;
            public const int Corrupted = 3;
            public const int Disposing = 4;
            public const int Disposed = 5;
            public const int Enabling = 6;
        }

        /// <summary>
        /// Flows LoggingExecutionContextData along the async execution context; every change of its
        /// value, including context switches, calls OnAsyncLocalDataChanged.
        /// </summary>
        private readonly AsyncLocal<LoggingExecutionContextData> contextLocalData;

        #endregion


        /// <summary>
        /// Initializes a new <see cref="LoggingBackend"/>.
        /// </summary>
        [PublicAPI]
        protected LoggingBackend()
        {
            // Passing the callback makes the runtime notify this backend whenever the flowing
            // value changes, both on explicit sets and when an execution context is restored on a
            // thread.
            this.contextLocalData = new AsyncLocal<LoggingExecutionContextData>(  this.OnAsyncLocalDataChanged );
            // The factory is a delegate run on first Value access per thread, not here, so an
            // overridden CreateThreadContext runs only after the derived constructor has finished.
            this.currentThreadContext = new ThreadLocal<ThreadLoggingContext>( this.CreateThreadContext );
        }

        /// <summary>
        /// Runs on the thread whose async-local value changed, and copies the new execution-context
        /// data into that thread's ThreadLoggingContext. A null new value is replaced by empty
        /// data. It then updates the active configuration count from the previous and current
        /// verbosity configurations.
        /// </summary>
        private void OnAsyncLocalDataChanged( AsyncLocalValueChangedArgs<LoggingExecutionContextData> args )
        {

            // Any failure is reported to LoggingServices.ExceptionHandler and not rethrown,
            // because this callback runs inside runtime context switches.
            try
            {
                // After disposal the ThreadLocal is disposed, so no thread context is fetched.
                if ( this.IsDisposed ) return;


                var threadContext = this.GetThreadContext();

                threadContext.OnExecutionContextChanged( args.CurrentValue ?? this.GetEmptyExecutionContextData() );
                
                var currentConfiguration = args.CurrentValue?.CurrentVerbosityConfiguration;
                var previousConfiguration = args.PreviousValue?.CurrentVerbosityConfiguration;
               
                this.TrackActiveContextConfigurations( previousConfiguration, currentConfiguration );
            }
            catch ( Exception e )
            {                
                // A failing exception handler is swallowed so it cannot escape into the runtime's
                // context-switch code.
                try
                {
                    LoggingServices.ExceptionHandler?.OnInternalException( new LoggingExceptionInfo( e, null, this ) );
                }
                catch
                {
                    // We don't want to crash because of the exception logging.
                }
            }
        }

        /// <summary>
        /// Keeps activeContextConfigurationCount equal to the number of flows holding a non-default
        /// configuration. Example: previous null and current C (not the default) gives +1; previous
        /// C and current the default gives -1; previous C and current D gives +1 then -1, leaving
        /// the count unchanged.
        /// </summary>
        internal void TrackActiveContextConfigurations( LoggingContextLocalConfiguration previousConfiguration, LoggingContextLocalConfiguration currentConfiguration )
        {
            // The same reference on both sides means no change, so the count is left alone.
            if ( !ReferenceEquals(currentConfiguration, previousConfiguration) )
            {
                // Null and the default configuration are not counted, because lookups already fall
                // back to the default.
                if ( currentConfiguration != null && !ReferenceEquals( currentConfiguration, this.DefaultContextLocalConfiguration ) )
                {
                    Interlocked.Increment( ref this.activeContextConfigurationCount );
                }

                if ( previousConfiguration != null && !ReferenceEquals( previousConfiguration, this.DefaultContextLocalConfiguration ) )
                {
                    Interlocked.Decrement( ref this.activeContextConfigurationCount );

                }
            }
        }

        /// <summary>
        /// Gets a <see cref="LoggingTypeSource"/> for a given type, using the default <see cref="LoggingVerbosityConfiguration"/>.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [Obsolete( "Use methods from DefaultContextLocalConfiguration.Verbosity" )]
        public LoggingTypeSource GetSource( string role, System.Type type ) 
            => this.DefaultContextLocalConfiguration.Verbosity.GetSource( role, type );

        /// <summary>
        /// Gets a <see cref="LoggingNamespaceSource"/> for a given namespace, using the default <see cref="LoggingVerbosityConfiguration"/>.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="ns"></param>
        /// <returns></returns>
        [Obsolete( "Use methods from DefaultContextLocalConfiguration.Verbosity" )]
        public LoggingNamespaceSource GetSource( string role, string ns = null ) 
            => this.DefaultContextLocalConfiguration.Verbosity.GetSource( role, ns );

        /// <summary>
        /// Splits a dotted name at its last dot. Example: "A.B.C" gives shortName "C" and
        /// parentName "A.B"; "Foo" gives "Foo" and null; null gives null for both.
        /// </summary>
        private static void SplitName( string fullName, out string shortName, out string parentName )
        {
            if ( fullName == null )
            {
                shortName = null;
                parentName = null;
                return;
            }

            // The last dot is used, so everything before it, further dots included, becomes the
            // parent.
            var lastDotPos = fullName.LastIndexOf( '.' );

            if ( lastDotPos >= 0 )
            {
                shortName = fullName.Substring( lastDotPos + 1 );
                parentName = fullName.Substring( 0, lastDotPos );
            }
            else
            {
                shortName = fullName;
                parentName = null;
            }
        }

        /// <summary>
        /// When overriden in a derived class, creates the <see cref="LoggingContextLocalConfiguration"/> for a given
        /// <see cref="LoggingVerbosityConfiguration"/> of the current backend.
        /// </summary>
        /// <param name="verbosityConfiguration"></param>
        /// <returns></returns>
        [HasInherited]
        protected virtual LoggingContextLocalConfiguration CreateContextLocalConfiguration(
            [Required] LoggingVerbosityConfiguration verbosityConfiguration)
        {
            // A verbosity configuration carries its owning backend; mixing one from another
            // backend is refused with ArgumentOutOfRangeException.
            if (!ReferenceEquals( verbosityConfiguration.Backend, this ))
                throw new ArgumentOutOfRangeException( nameof(verbosityConfiguration),
                    "The LoggingContextLocalConfiguration was not created for the current LoggingBackend." );

            return new LoggingContextLocalConfiguration( verbosityConfiguration );
        }

        /// <summary>
        /// Lets other internal types reach the protected abstract factory CreateTypeSource.
        /// </summary>
        internal LoggingTypeSource CreateTypeSourceInternal( LoggingNamespaceSource parent, System.Type type )
            => this.CreateTypeSource( parent, type );

        /// <summary>
        /// When overriden in a derived class, creates the <see cref="LoggingTypeSource"/> for a given namespace,
        /// providing specific implementation. Do not call directly, call <see cref="LoggingTypeOptions.GetSource"/> instead.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        protected abstract LoggingTypeSource CreateTypeSource(
            LoggingNamespaceSource parent, System.Type type );

        /// <summary>
        /// For internal use only. Returns a <see cref="LogRecordBuilder"/> where content for the whole logging thread is stored.
        /// All editions must override this member.
        /// </summary>
        /// <returns></returns>
        public abstract LogRecordBuilder CreateRecordBuilder();

        /// <summary>
        /// Gets the <see cref="LoggingExecutionContextData"/> in current asynchronous context.
        /// </summary>
        internal LoggingExecutionContextData ExecutionContextData
        {
            // An unset async-local value reads as the empty execution-context data, never as null.
            get { return this.contextLocalData.Value ?? this.GetEmptyExecutionContextData(); }
            // Stores the new value, which also fires OnAsyncLocalDataChanged on this thread, then
            // passes the old and new values to OnExecutionContextDataSet.
            set
            {
                // Read before the assignment, because afterwards the previous value can no longer
                // be read.
                var oldValue = this.contextLocalData.Value;
                this.contextLocalData.Value = value;
                this.OnExecutionContextDataSet( oldValue, value );
            }
        }

        /// <summary>
        /// Gets the <see cref="ThreadLoggingContext"/> for the current thread.
        /// </summary>
        /// <returns></returns>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public ThreadLoggingContext GetThreadContext() => this.currentThreadContext.Value;

        /// <summary>
        /// Fetches the thread context only when the caller's variable is still null and stores it
        /// there, so a chain of calls that share the variable touches the ThreadLocal once.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        internal ThreadLoggingContext GetThreadContext( ref ThreadLoggingContext threadContext )
        {
            if ( threadContext == null )
            {
                threadContext = GetThreadContext();
            }

            return threadContext;
        }

        /// <summary>
        /// Returns the innermost context on the current thread, filling the caller's cached thread
        /// context when needed.
        /// </summary>
        internal LoggingContext GetCurrentContext( ref ThreadLoggingContext threadLoggingContext ) => this.GetCurrentContext( ref threadLoggingContext, false );

        /// <summary>
        /// The skipCallContext argument does not change the result; the context always comes from
        /// CurrentThreadLocalContext.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        private LoggingContext GetCurrentContext( ref ThreadLoggingContext threadLoggingContext, bool skipCallContext = false )
            => GetThreadContext( ref threadLoggingContext ).CurrentThreadLocalContext;

        /// <summary>
        /// True while at least one flow carries a non-default configuration; when false, lookups
        /// return the default without touching thread state.
        /// </summary>
        internal bool IsConfigurationContextSensitive => this.activeContextConfigurationCount > 0;

        /// <summary>
        /// Starts with a null thread context so the ThreadLocal is read only if some configuration
        /// is active.
        /// </summary>
        public LoggingContextLocalConfiguration CurrentContextLocalConfiguration
        {
            get
            {
                ThreadLoggingContext threadContext = null;
                return this.GetCurrentContextLocalConfiguration( ref threadContext );
            }
        }

        /// <summary>
        /// Takes the cheap path when no flow carries a configuration. Otherwise it uses the
        /// thread's current configuration and falls back to the default when the thread has none.
        /// </summary>
        internal LoggingContextLocalConfiguration GetCurrentContextLocalConfiguration( ref ThreadLoggingContext threadContext )
        {
            if ( !this.IsConfigurationContextSensitive )
                return this.DefaultContextLocalConfiguration;
            else
                return this.GetThreadContext( ref threadContext ).CurrentContextConfiguration ?? this.DefaultContextLocalConfiguration;
        }

        /// <summary>
        /// Builds a context-local configuration from the verbosity through the overridable factory,
        /// then installs it on the current thread.
        /// </summary>
        internal LoggingContextLocalConfigurationScope WithVerbosityConfiguration( [Required] LoggingVerbosityConfiguration verbosity )
        {
            return this.WithContextLocalConfiguration( this.CreateContextLocalConfiguration( verbosity ) );
        }

        /// <summary>
        /// Freezes the configuration before installing it, so it cannot change while the current
        /// thread uses it. It then swaps it into the thread context and returns a scope built with
        /// this backend and the configuration it replaced.
        /// </summary>
        protected LoggingContextLocalConfigurationScope WithContextLocalConfiguration( [Required] LoggingContextLocalConfiguration configuration )
        {
            configuration.Freeze();
               
            ThreadLoggingContext currentThreadContext = this.GetThreadContext();

            // The replaced configuration, possibly null, is kept so the returned scope carries it.
            var oldConfiguration = currentThreadContext.CurrentContextConfiguration;
            currentThreadContext.CurrentContextConfiguration = configuration;

            return new LoggingContextLocalConfigurationScope( this, oldConfiguration );
        }

        /// <summary>
        /// Gets the current logging context for the current thread, i.e. the returned context is the most inner
        /// context in the thread.
        /// </summary>
        public LoggingContext CurrentContext
        {
            // The thread context variable starts null, so one thread-local lookup happens inside
            // GetCurrentContext.
            get
            {
                ThreadLoggingContext ignored = null;
                return GetCurrentContext( ref ignored );
            }
        }
        
        /// <summary>
        /// For internal use only.
        /// Creates a <see cref="AsyncMethodLoggingContext"/> for a asynchronous method and opens it.
        /// </summary>
        /// <returns></returns>
        public AsyncMethodLoggingContext OpenAsyncContext( AsyncCallId asyncCallId, ref LogMemberInfo logMemberInfo )
        {
            // A new async method context is created for every call and opened with the given call
            // id.
            var context = this.CreateAsyncMethodContext();
            context.Open( asyncCallId, ref logMemberInfo );
            return context;
        }

        /// <summary>
        /// Maps each task to the async method context that produced it. ConditionalWeakTable keys
        /// are held weakly, so an entry does not keep its task alive.
        /// </summary>
        private readonly ConditionalWeakTable<Task, AsyncMethodLoggingContext> taskToAsyncContextMap =
            new ConditionalWeakTable<Task, AsyncMethodLoggingContext>();

        /// <summary>
        /// Mapping a task to the same context again does nothing; mapping it to a different context
        /// throws AssertionFailedException, so each task maps to at most one context.
        /// </summary>
        internal void MapTaskToContext( Task task, AsyncMethodLoggingContext context )
        {
            if ( this.taskToAsyncContextMap.TryGetValue( task, out var previousValue ) )
            {
                if ( ReferenceEquals( previousValue, context ) )
                    return; // Already mapped.
                else
                    throw new AssertionFailedException( string.Format( CultureInfo.InvariantCulture,
                        "A task may not map to two different contexts: {0} and {1}.", previousValue, context ) );
            }
            else
            {
                this.taskToAsyncContextMap.Add( task, context );
            }
        }

        /// <summary>
        /// Creates a <see cref="LoggingVerbosityConfiguration"/> for the current backend.
        /// </summary>
        /// <returns></returns>
        public virtual LoggingVerbosityConfiguration CreateVerbosityConfiguration()
        {
            // The configuration records this backend, which CreateContextLocalConfiguration later
            // checks.
            return new LoggingVerbosityConfiguration( this );
        }

        /// <summary>
        /// TryAdd leaves an existing entry with the same Id in place, so registering twice is
        /// harmless.
        /// </summary>
        internal void RegisterVerbosityConfiguration( LoggingVerbosityConfiguration configuration ) 
            => this.verbosityConfigurations.TryAdd( configuration.Id, new WeakReference( configuration ) );

        /// <summary>
        /// Removing an Id that was never registered is a no-op.
        /// </summary>
        internal void UnregisterVerbosityConfiguration( LoggingVerbosityConfiguration configuration ) 
            => this.verbosityConfigurations.TryRemove( configuration.Id, out _ );

        /// <summary>
        /// For internal use only.
        /// Creates a <see cref="SyncMethodLoggingContext"/> for a method that is not detected as asynchronous and opens it.
        /// It is the caller's responsibility to close the returned context.
        /// </summary>
        /// <returns></returns>
        public SyncMethodLoggingContext OpenSyncContext( ref LogMemberInfo logMemberInfo )
        {
            // Reuses the thread context already stored in logMemberInfo when there is one, saving
            // a ThreadLocal lookup.
            var threadContext = logMemberInfo.ThreadContext ?? this.GetThreadContext();
            // A pooled context from the thread is preferred; a new one is created only when the
            // pool yields null.
            var context = threadContext.GetSyncLoggingContextFromPool() ??
                              this.CreateSyncMethodContext( threadContext );
            context.Open( ref logMemberInfo );
            return context;
        }

        public IteratorLoggingContext OpenIteratorContext( IEnumerator enumerator,
            ref LogMemberInfo logMemberInfo )
        {
            // Iterator contexts are not pooled; each call creates and opens a new one.
            var context = this.CreateIteratorContext();
            context.Open( enumerator, ref logMemberInfo );
            return context;
        }

        /// <summary>
        /// For internal use only.
        /// Returns the existing <see cref="EphemeralLoggingContext"/> with the current activity or a new context and opens it.
        /// </summary>
        /// <param name="logMemberInfo"></param>
        /// <returns></returns>
        public EphemeralLoggingContext OpenEphemeralContext( ref LogMemberInfo logMemberInfo )
        {
            // Copied into a local so the overload can fill it by reference; the filled value is
            // not written back into logMemberInfo.
            var threadContext = logMemberInfo.ThreadContext;
            return this.OpenEphemeralContext( logMemberInfo.Source, ref threadContext );
        }

        /// <summary>
        /// For internal use only.
        /// Returns the existing <see cref="EphemeralLoggingContext"/> with the current activity or a new context and opens it.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="threadContext"></param>
        /// <returns></returns>
        public EphemeralLoggingContext OpenEphemeralContext( LoggingTypeSource source, ref ThreadLoggingContext threadContext )
        {
            // C# evaluates the receiver before the arguments, so GetThreadContext fills
            // threadContext first and GetCurrentContext then reuses it.
            return GetThreadContext( ref threadContext ).GetEphemeralContext( GetCurrentContext( ref threadContext, true ), source );
        }

        /// <summary>
        /// Async activities get a new context and make sure the await events are subscribed; sync
        /// activities reuse a pooled context from the thread when one is available.
        /// </summary>
        internal LoggingContext OpenCustomActivityContext( LoggingTypeSource type, in OpenActivityOptions options, bool isAsync, ThreadLoggingContext threadContext )
        {
            if ( isAsync )
            {
                var context = this.CreateAsyncCustomActivityContext();
                context.Open( type, in options );

                // The subscription check and the count increment run under one lock, so concurrent
                // openings subscribe the handlers only once.
                lock ( this.customAsyncContextCountSync )
                {
                    this.SubscribeToAwaitInstrumentationServices();
                    // Incremented after subscribing, because
                    // SubscribeToAwaitInstrumentationServices subscribes only while the count is
                    // still zero.
                    this.customAsyncContextCount++;
                }

                return context;
            }
            else
            {
                // The second GetThreadContext call returns the context cached by the first.
                var context = GetThreadContext( ref threadContext ).GetSyncCustomActivityLoggingContextFromPool() ?? this.CreateSyncCustomActivityContext( GetThreadContext( ref threadContext ) );
                context.Open( type, in options );

                return context;
            }
        }

        /// <summary>
        /// Guards customAsyncContextCount and the await event subscriptions.
        /// </summary>
        private readonly object customAsyncContextCountSync = new object();

        private void SubscribeToAwaitInstrumentationServices()
        {
            // SubscribeToAwaitInstrumentationServices can be called several times, and we need to ensure that we subscribe only once.
            // This method must be called with this.customAsyncContextCountSync locked.
            if ( this.customAsyncContextCount == 0 )
            {
                AwaitInstrumentationServices.AsyncMethodSuspended += this.OnAsyncMethodSuspended;
                AwaitInstrumentationServices.AsyncMethodResumed += this.OnAsyncMethodResumed;
            }
        }

        /// <summary>
        /// Removing a handler that is not subscribed leaves the event unchanged, so this can run
        /// whatever the current subscription state.
        /// </summary>
        private void UnsubscribeFromAwaitInstrumentationServices()
        {
            AwaitInstrumentationServices.AsyncMethodSuspended -= this.OnAsyncMethodSuspended;
            AwaitInstrumentationServices.AsyncMethodResumed -= this.OnAsyncMethodResumed;
        }

        /// <summary>
        /// Creates a backend-specific <see cref="ThreadLoggingContext"/>.
        /// </summary>
        /// <returns></returns>
        protected virtual ThreadLoggingContext CreateThreadContext()
        {
            // Every thread context gets its own record builder from the backend's
            // CreateRecordBuilder.
            return new ThreadLoggingContext( this, this.CreateRecordBuilder() );
        }

        /// <summary>
        /// Creates a backend-specific <see cref="EphemeralLoggingContext"/>.
        /// </summary>
        /// <param name="threadContext"></param>
        /// <returns></returns>
        protected internal virtual EphemeralLoggingContext CreateEphemeralContext( ThreadLoggingContext threadContext )
        {
            return new EphemeralLoggingContext( this, threadContext );
        }

        /// <summary>
        /// Creates a backend-specific <see cref="AsyncMethodLoggingContext"/>.
        /// </summary>
        /// <returns></returns>
        protected virtual AsyncMethodLoggingContext CreateAsyncMethodContext()
        {
            return new AsyncMethodLoggingContext( this );
        }

        protected virtual IteratorLoggingContext CreateIteratorContext()
        {
            return new IteratorLoggingContext( this );
        }

        /// <summary>
        /// Creates a backend-specific <see cref="SyncMethodLoggingContext"/>.
        /// </summary>
        /// <param name="threadContext"></param>
        /// <returns></returns>
        protected virtual SyncMethodLoggingContext CreateSyncMethodContext( ThreadLoggingContext threadContext )
        {
            return new SyncMethodLoggingContext(threadContext );
        }

        /// <summary>
        /// Creates a backend-specific <see cref="SyncCustomActivityLoggingContext"/>.
        /// </summary>
        /// <param name="threadContext"></param>
        /// <returns></returns>
        protected virtual SyncCustomActivityLoggingContext CreateSyncCustomActivityContext( ThreadLoggingContext threadContext )
        {
            return new SyncCustomActivityLoggingContext(threadContext );
        }

        /// <summary>
        /// Creates a backend-specific <see cref="AsyncCustomActivityLoggingContext"/>.
        /// </summary>
        /// <returns></returns>
        protected virtual AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext()
        {
            return new AsyncCustomActivityLoggingContext( this );
        }

        /// <summary>
        /// Gets the <see cref="AsyncMethodLoggingContext"/> to which a given <see cref="Task"/> has been assigned,
        /// or <c>null</c> if the thread has not been assigned to a logging context.
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public AsyncMethodLoggingContext GetAsyncContextOfTask( Task task )
        {
            // A null task has no context; an unmapped task also yields null, because TryGetValue
            // leaves the output at its default.
            if ( task == null )
                return null;
            
            this.taskToAsyncContextMap.TryGetValue( task, out var context );
            return context;
        }

        /// <summary>
        /// Gets a value indicating whether the logging backend is disposed.
        /// </summary>
        public bool IsDisposed => this.status == Status.Disposed || this.status == Status.Disposing;
            
        /// <summary>
        /// Gets an object that lets configuring options of all new <see cref="LoggingTypeSource"/>s created by the current backend.
        /// </summary>
        public LoggingBackendOptions Options => this.GetBackendOptions();

        /// <summary>
        /// Gets an <see cref="UnsafeStringBuilderPool"/> that is used to serialize the diagnostics context.
        /// </summary>
        internal UnsafeStringBuilderPool ContextStringBuilderPool =>
            LazyInitializer.EnsureInitialized( ref this.contextStringBuilderPool,
                () =>
                    new UnsafeStringBuilderPool( this.Options.ContextMaxLength, false,
                        32 ) );

        /// <summary>
        /// Gets a value indicating whether the current backend is corrupted.
        /// </summary>
        public bool IsCorrupted => this.status == Status.Corrupted;

        /// <summary>
        /// Gets or sets a value indicating whether the current backend is enabled.
        /// When set to <c>false</c>, tasks are aborted.
        /// </summary>
        public bool IsEnabled
        {
            // Transitional states read as not enabled.
            get => this.status == Status.Enabled;
            // Setting true calls Enable and setting false calls Disable; both wait for any
            // transition already in progress.
            set
            {
                if ( value )
                    this.Enable();
                else
                    this.Disable();
            }
        }

        /// <summary>
        /// Retries until it claims the status with compare-and-swap, moves it to Disabling, runs
        /// DisableImpl and publishes Disabled. If DisableImpl throws, the backend becomes Corrupted
        /// and the exception propagates.
        /// </summary>
        private void Disable()
        {
            SpinWait spinWait = default;

            while ( true )
            {
                var localStatus = this.status;

                switch ( localStatus )
                {
                    // A corrupted or disposed backend is left as it is.
                    case Status.Corrupted:
                    case Status.Disposed:                        
                        return;

                    default:

                        // The compare-and-swap succeeds only if no other thread changed the status
                        // since it was read; on failure the loop spins and reads again.
                        if ( Interlocked.CompareExchange( ref this.status, Status.Disabling, localStatus ) == localStatus )
                        {
                            try
                            {
                                this.DisableImpl();
                                this.status = Status.Disabled;
                            }
                            catch
                            {
                                this.status = Status.Corrupted;
                                throw;
                            }

                            Thread.MemoryBarrier();
                            return;
                        }

                        break;

                    // Another thread is disabling; spin until it settles.
                    case Status.Disabling:
                        break;
                }

                spinWait.SpinOnce();
            }
        }

        /// <summary>
        /// Detaches the await handlers and refreshes every verbosity configuration so that sources
        /// see the new status.
        /// </summary>
        private void DisableImpl()
        {
            this.UnsubscribeFromAwaitInstrumentationServices();

            this.RefreshSources();
        }

        /// <summary>
        /// Mirrors Disable. It returns at once when already enabled, throws for corrupted or
        /// disposed backends, and otherwise claims Enabling with compare-and-swap before running
        /// EnableImpl. Failure leaves the backend Corrupted and rethrows.
        /// </summary>
        private void Enable()
        {
            SpinWait spinWait = default;

            while ( true )
            {
                var localStatus = this.status;

                switch ( localStatus )
                {
                    case Status.Enabled:
                        return;

                    case Status.Corrupted:
                        throw new InvalidOperationException( "Cannot enable a corrupted LoggingBackend." );

                    case Status.Disposed:
                    // A backend being disposed cannot be enabled, just as a disposed one.
                    case Status.Disposing:
                        throw new ObjectDisposedException( this.ToString() );

                    default:
                        if ( Interlocked.CompareExchange( ref this.status, Status.Enabling, localStatus ) == localStatus )
                        {
                            try
                            {
                                this.EnableImpl();
                                this.status = Status.Enabled;
                            }
                            catch
                            {
                                this.status = Status.Corrupted;
                                throw;
                            }
                            Thread.MemoryBarrier();
                            return;
                        }

                        break;

                    // Another thread is enabling; spin until it finishes.
                    case Status.Enabling:
                        break;
                }                


                spinWait.SpinOnce();
            }
        }

        /// <summary>
        /// Unsubscribes first so handlers are never added twice, then resubscribes only if async
        /// custom activities have been opened. Both steps run under the count lock, keeping them
        /// consistent with OpenCustomActivityContext.
        /// </summary>
        private void EnableImpl()
        {
            lock ( this.customAsyncContextCountSync )
            {
                this.UnsubscribeFromAwaitInstrumentationServices();

                if ( this.customAsyncContextCount > 0 )
                {
                    AwaitInstrumentationServices.AsyncMethodSuspended += this.OnAsyncMethodSuspended;
                    AwaitInstrumentationServices.AsyncMethodResumed += this.OnAsyncMethodResumed;
                }
            }

            this.RefreshSources();
            
        }

        /// <summary>
        /// Iterates a snapshot-safe view of the concurrent dictionary; configurations already
        /// collected are skipped, but their entries stay in the map.
        /// </summary>
        private void RefreshSources()
        {
            foreach ( var item in this.verbosityConfigurations.Values )
            {
                if ( item.Target is LoggingVerbosityConfiguration configuration )
                {
                    configuration.Refresh();
                }
            }
        }

        /// <summary>
        /// If several threads race here, the factory may run more than once, but EnsureInitialized
        /// stores a single result that every caller then sees.
        /// </summary>
        public LoggingContextLocalConfiguration DefaultContextLocalConfiguration
            // Created on first use: derived backends (the multiplexer) make their verbosity from state their constructor sets.
            => LazyInitializer.EnsureInitialized( ref this.defaultContextLocalConfiguration,
                                                  () => this.CreateContextLocalConfiguration( this.CreateVerbosityConfiguration() ) );

        private LoggingContextLocalConfiguration defaultContextLocalConfiguration;

        /// <summary>
        /// Shortcut to the verbosity of the default configuration, which creates that configuration
        /// on first use.
        /// </summary>
        public LoggingVerbosityConfiguration DefaultVerbosity => this.DefaultContextLocalConfiguration.Verbosity;

        /// <summary>
        /// Resumes the contexts saved for this async call in reverse order, outermost first, then
        /// drops the entry. Calls with no saved contexts are ignored. Errors are reported to the
        /// exception handler rather than thrown into the await machinery.
        /// </summary>
        private void OnAsyncMethodResumed( AsyncCallId task )
        {
            try
            {
                if ( this.asyncCallIdToSuspendedContextsMap.TryGetValue( task, out var asyncCustomActivityLoggingContexts ) )
                {
                    for ( int i = asyncCustomActivityLoggingContexts.Count - 1; i >= 0; i-- )
                    {
                        asyncCustomActivityLoggingContexts[i].Resume();
                    }

                    if ( !this.asyncCallIdToSuspendedContextsMap.TryRemove( task, out _ ) )
                    {
                        throw new AssertionFailedException( "Could not remove the task from the map." );
                    }
                }
            }
            catch ( Exception e )
            {
                LoggingServices.ExceptionHandler?.OnInternalException( new LoggingExceptionInfo( e, null, this ) );
            }
        }

        /// <summary>
        /// Walks outward from the thread's innermost context along ActivationContext, suspending
        /// each async custom activity that belongs to this call. It stops at the first context of
        /// another kind or of another call. Example: with Thread, then A1, then A2 innermost, both
        /// for this call, the saved list is [A2, A1], and resumption runs A1 then A2.
        /// </summary>
        private void OnAsyncMethodSuspended( AsyncCallId asyncCallId )
        {
            try
            {
                var context = this.GetThreadContext().CurrentThreadLocalContext;

                List<AsyncCustomActivityLoggingContext> suspendedContexts = null;

                var exitLoop = false;

                while ( !exitLoop )
                {
                    switch ( context.Kind )
                    {
                        case LoggingContextKind.Thread:
                        case LoggingContextKind.AsyncMethod:
                        case LoggingContextKind.SyncMethod:
                        case LoggingContextKind.SyncCustomActivity:
                            exitLoop = true;
                            break;

                        case LoggingContextKind.AsyncCustomActivity:
                            var customActivityContext = (AsyncCustomActivityLoggingContext) context;
                            if ( customActivityContext.Task != asyncCallId )
                            {
                                exitLoop = true;
                                break;
                            }

                            // Read before Suspend, so the walk continues from the context that was
                            // active before this one.
                            var nextContext = context.ActivationContext;
                            if ( suspendedContexts == null )
                            {
                                suspendedContexts = new List<AsyncCustomActivityLoggingContext>();
                            }

                            suspendedContexts.Add( customActivityContext );
                            customActivityContext.Suspend();

                            context = nextContext;
                            break;

                        // An unexpected context kind throws; the exception is caught below and
                        // reported.
                        default:
                            throw new LoggingContextMismatchException( string.Format( CultureInfo.InvariantCulture,
                                "Invalid context {0} while suspending a task.", context ) );

                    }
                    
                }

                // A list is stored only when something was suspended; a second suspension of the
                // same call before resumption fails TryAdd and is reported as an assertion
                // failure.
                if ( suspendedContexts != null && !this.asyncCallIdToSuspendedContextsMap.TryAdd( asyncCallId, suspendedContexts) )
                {
                    throw new AssertionFailedException( "Could not add the task to the map." );

                }

            }
            catch ( Exception e )
            {
                LoggingServices.ExceptionHandler?.OnInternalException( new LoggingExceptionInfo( e, null, this ) );
            }
        }
            
        /// <summary>
        /// Disables the current logging backend and disposes all underlying resources.
        /// </summary>
        public void Dispose() => this.Dispose( true );

        /// <summary>
        /// Creates the <see cref="LoggingBackendOptions"/> of the current backend.
        /// </summary>
        protected abstract LoggingBackendOptions GetBackendOptions();

        /// <summary>
        /// Claims Disposing from any state except Disposed, detaches the await handlers, refreshes
        /// sources and releases the thread contexts and string builder pool. The finally block
        /// marks the backend Disposed even when cleanup throws, and the exception still propagates.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            SpinWait spinWait = default;

            while ( true )
            {
                var localStatus = this.status;

                // A second Dispose after completion returns at once.
                if ( localStatus == Status.Disposed )
                    return;

                if ( Interlocked.CompareExchange( ref this.status, Status.Disposing, localStatus ) == localStatus )
                {
                    try
                    { 
                        this.DisableImpl();

                        // Disposes the ThreadLocal; OnAsyncLocalDataChanged checks IsDisposed
                        // first so it never reads it afterwards.
                        this.currentThreadContext.Dispose();
                        this.contextStringBuilderPool?.Dispose();
                    }
                    finally
                    {
                        this.status = Status.Disposed;
                        Thread.MemoryBarrier();
                    }
                    return;
                }

                spinWait.SpinOnce();
            }
        }
        
    }
}
