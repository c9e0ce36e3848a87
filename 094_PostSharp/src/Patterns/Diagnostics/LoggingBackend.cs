using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LogLevel = PostSharp.Patterns.Diagnostics.LogLevel;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Base class for all logging backends. Logging backends provide an abstraction level between the underlying logging
    /// framework and the logging API. To implement a logging backend, derive a class from <see cref="LoggingBackend" />
    /// and override its abstract members.
    /// </summary>
    public abstract class LoggingBackend : IDisposable
    {
        [ThreadStatic]
        private static ThreadLoggingContext[]? currentContexts;
        private static volatile LoggingBackend?[] backends = new LoggingBackend[16];

        private readonly ConcurrentDictionary<string, LoggingNamespaceSource> rootNamespaces = new();
        private readonly ConditionalWeakTable<Task, AsyncMethodLoggingContext> taskToAsyncContextMap = new();
        private readonly ConditionalWeakTable<Task, List<AsyncCustomActivityLoggingContext>> taskToSuspendedContextsMap = new();

        private int handle;

        private PostSharp.Patterns.Formatters.UnsafeStringBuilderPool? contextStringBuilderPool;

        private int customAsyncContextCount;
        private readonly object customAsyncContextCountSync = new();
        private bool isEnabled = true;

        protected LoggingBackend() : this( true ) { }


        /// <summary>
        /// Initializes a new <see cref="LoggingBackend" />.
        /// </summary>
        internal LoggingBackend(bool initialize)
        {
            if ( initialize )
            {
                this.RegisterBackend();
            }
        }

        private void RegisterBackend()
        {
            // To make access to backends lock-free, backends are stored in an array, in which unused slots contain null. 
            // If this array is full, a new larger array is allocated, and new backends are registered in the new array. 
            // Note that we never remove any item from the array.

            LoggingBackend?[] currentBackends, newBackends;
            do
            {
                currentBackends = backends;
                newBackends = (LoggingBackend?[])currentBackends.Clone();
                // Find an empty slot in the array
                this.handle = Array.IndexOf(currentBackends, null);
                if (this.handle < 0)
                {
                    // We've reached the end of the array, so make it twice as large
                    Array.Resize(ref newBackends, newBackends.Length * 2);
                    this.handle = currentBackends.Length;
                }
                newBackends[this.handle] = this;

                // Keep looping until the current array hasn't changed since we started 
                // looking for a slot in that array
            } while ( Interlocked.CompareExchange( ref backends, newBackends, currentBackends ) != currentBackends );
        }

        public LoggingTypeSource GetSource( string role, Type type )
        {
            if ( role == null )
            {
                throw new ArgumentNullException( nameof(role) );
            }

            if ( type == null )
            {
                throw new ArgumentNullException( nameof(type) );
            }

            return (LoggingTypeSource)this.GetSource( role, null, type );
        }

        public LoggingNamespaceSource GetSource( string role, string? ns = null )
        {
            if ( role == null )
            {
                throw new ArgumentNullException( nameof(role) );
            }

            return this.GetSource( role, ns, null );
        }

        private LoggingNamespaceSource GetSource( string role, string? name, Type? type )
        {
            string shortName;
            LoggingNamespaceSource? parent;

            if ( type != null )
            {
                if ( type.DeclaringType != null )
                {
                    // Nested types go directly under their declaring types.
                    parent = this.GetSource( role, null, type.DeclaringType );
                }
                else
                {
                    // Type and namespaces are both in the same "namespace" of logging sources. So we go to namespace, 
                    // then add a subtype that can be found by its name.
                    parent = this.GetSource( role, type.Namespace, null );
                }

                shortName = type.Name;
            }
            else
            {
                if ( string.IsNullOrEmpty( name ) )
                {
                    if ( !this.rootNamespaces.TryGetValue( role, out parent ) )
                    {
                        parent = this.rootNamespaces.GetOrAdd( role, new LoggingNamespaceSource( this, role ) );
                    }

                    return parent;
                }

                SplitName( name, out shortName, out var parentName );
                parent = this.GetSource( role, parentName );
            }

            var namespaces = parent.GetOrCreateChildren();

            if (namespaces.TryGetValue(shortName, out var child))
            {
                return child;
            }
            else
            {
                if (type != null)
                {
                    return namespaces.GetOrAdd(shortName, CreateTypeSource( parent, type ));
                }
                else 
                {
                    return namespaces.GetOrAdd(shortName, new LoggingNamespaceSource(parent, shortName, name));
                }
            }
        }


        protected abstract LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type );


        private static void SplitName( string? fullName, out string? shortName, out string? parentName )
        {
            if ( fullName == null )
            {
                shortName = null;
                parentName = null;
                return;
            }

            var lastDot = fullName.LastIndexOf( '.' );
            if ( lastDot >= 0 )
            {
                shortName = fullName.Substring( lastDot + 1 );
                parentName = fullName.Substring( 0, lastDot );
            }
            else
            {
                shortName = fullName;
                parentName = null;
            }
        }

        public ThreadLoggingContext GetThreadContext()
        {
            if ( this.handle < 0 )
            {
                throw new ObjectDisposedException( this.GetType().Name );
            }

            if ( currentContexts == null )
            {
                currentContexts = new ThreadLoggingContext[backends.Length];
            }
            else if ( currentContexts.Length <= this.handle )
            {
                Array.Resize( ref currentContexts, backends.Length );
            }

            var context = currentContexts[this.handle];
            if ( context == null || context.Backend != this )
            {
                currentContexts[this.handle] = context = this.CreateThreadContext();

                // While we have a moment, check if other contexts are disposed and set them to null
                for ( var i = 0; i < currentContexts.Length; i++ )
                {
                    if ( currentContexts[i] != null && currentContexts[i].Backend.IsDisposed )
                    {
                        currentContexts[i] = null;
                    }
                }
            }

            return context;
        }

        private LoggingContext GetCurrentContext(
            ThreadLoggingContext? threadLoggingContext = null )
        {
            threadLoggingContext ??= this.GetThreadContext();
            return threadLoggingContext.CurrentThreadLocalContext;
        }

        public LoggingContext CurrentContext => this.GetCurrentContext();

        public AsyncMethodLoggingContext OpenAsyncContext( Task? task, ref LogMemberInfo logMemberInfo )
        {
            var context = this.CreateAsyncMethodContext();
            context.Open( task, ref logMemberInfo );

            if ( task != null && logMemberInfo.Profile.IncludeAwaitedTask )
            {
                this.taskToAsyncContextMap.Add( task, context );
            }

            return context;
        }

        [Conditional( "DEBUG" )]
        private void VerifyCurrentContext()
        {
        }

        public SyncMethodLoggingContext OpenSyncContext( ref LogMemberInfo logMemberInfo )
        {
            var threadContext = this.GetThreadContext();

            SyncMethodLoggingContext context = threadContext.GetSyncLoggingContextFromPool() ?? this.CreateSyncMethodContext( threadContext );

            context.Open( ref logMemberInfo );
            return context;
        }

        public IteratorLoggingContext OpenIteratorContext( IEnumerator enumerator, ref LogMemberInfo logMemberInfo )
        {
            var iteratorActivityContext = this.CreateIteratorContext();
            iteratorActivityContext.Open( enumerator, ref logMemberInfo );
            return iteratorActivityContext;
        }

        public EphemeralLoggingContext OpenEphemeralContext( ref LogMemberInfo logMemberInfo )
        {
            var threadContext = this.GetThreadContext();
            return threadContext.GetEphemeralContext( this.GetCurrentContext( threadContext ), ref logMemberInfo );
        }

        public LoggingContext OpenCustomActivityContext( LoggingTypeSource? type, LogActivityOptions options )
        {
            // Determine whether the context should be sync or async.
            if ( options.IsAsync )
            {
                var context = this.CreateAsyncCustomActivityContext();
                context.Open( type, options );

                lock ( this.customAsyncContextCountSync )
                {
                    if ( this.customAsyncContextCount == 0 )
                    {
                        AwaitInstrumentationServices.AsyncMethodSuspended += this.OnAsyncMethodSuspended;
                        AwaitInstrumentationServices.AsyncMethodResumed += this.OnAsyncMethodResumed;
                    }

                    this.customAsyncContextCount++;
                }


                return context;
            }
            else
            {
                // The sync context is management is a thread context with a reusable sync custom activity logging context.
                var threadContext = this.GetThreadContext();
                var context = threadContext.GetSyncCustomActivityLoggingContextFromPool() ?? this.CreateSyncCustomActivityContext( threadContext );

                context.Open( type, options );
                return context;
            }
        }

        protected virtual ThreadLoggingContext CreateThreadContext()
        {
            return new ThreadLoggingContext( this, this.CreateRecordBuilder() );
        }

        protected internal virtual EphemeralLoggingContext CreateEphemeralContext(
            ThreadLoggingContext threadContext )
        {
            return new EphemeralLoggingContext( this, threadContext );
        }

        protected virtual AsyncMethodLoggingContext CreateAsyncMethodContext()
        {
            return new AsyncMethodLoggingContext( this );
        }

        protected virtual IteratorLoggingContext CreateIteratorContext()
        {
            return new IteratorLoggingContext( this );
        }

        protected virtual SyncMethodLoggingContext CreateSyncMethodContext( ThreadLoggingContext threadContext )
        {
            return new SyncMethodLoggingContext( threadContext );
        }

        protected virtual SyncCustomActivityLoggingContext CreateSyncCustomActivityContext( ThreadLoggingContext threadContext )
        {
            return new SyncCustomActivityLoggingContext( threadContext );
        }

        protected virtual AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext()
        {
            return new AsyncCustomActivityLoggingContext( this );
        }

        public abstract LogRecordBuilder CreateRecordBuilder();

        public AsyncMethodLoggingContext? GetAsyncContextOfTask( Task task )
        {
            if ( task == null )
            {
                return null;
            }

            this.taskToAsyncContextMap.TryGetValue( task, out var asyncMethodActivityContext );
            return asyncMethodActivityContext;
        }

        public bool IsDisposed => this.handle < 0;

        /// <summary>
        /// Gets options for the current backend.
        /// </summary>
        public LoggingBackendOptions Options => this.GetBackendOptions();

        protected abstract LoggingBackendOptions GetBackendOptions();

        internal PostSharp.Patterns.Formatters.UnsafeStringBuilderPool ContextStringBuilderPool
            => LazyInitializer.EnsureInitialized(
                ref this.contextStringBuilderPool,
                () => new PostSharp.Patterns.Formatters.UnsafeStringBuilderPool( this.Options.ContextMaxLength, false, 32 ) );

        /// <summary>
        /// Gets or sets a value indicating whether the backend is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get => this.isEnabled;
            set
            {
                if ( value != this.isEnabled )
                {
                    this.isEnabled = value;

                    // Refresh all sources.
                    foreach ( var source in this.rootNamespaces.Values )
                    {
                        source.Refresh();
                    }
                }
            }
        }

        private void OnAsyncMethodResumed( Task task )
        {
            // We can have NO context for the given task if we were not listening at the beginning of an async method and didn't see the suspend reported.
            if ( this.taskToSuspendedContextsMap.TryGetValue( task, out var contexts ) )
            {
                // The list should be resumed from the end, so that inner contexts are resumed before outer contexts.
                for ( var i = contexts.Count - 1; i >= 0; i-- )
                {
                    contexts[i].Resume();
                }

                this.taskToSuspendedContextsMap.Remove( task );
            }
        }

        private void OnAsyncMethodSuspended( Task task )
        {
            var context = this.GetThreadContext().CurrentThreadLocalContext;

            List<AsyncCustomActivityLoggingContext>? contexts = null;
            var done = false;

            while ( !done )
            {
                switch ( context.Kind )
                {
                    case LoggingContextKind.Thread:
                    case LoggingContextKind.AsyncMethod:
                    case LoggingContextKind.SyncMethod:
                    case LoggingContextKind.SyncCustomActivity:
                        // We've reached an context that does not need refreshing, so we're done.
                        done = true;
                        break;

                    case LoggingContextKind.AsyncCustomActivity:
                        // We found an async context, but we need to check it actually belongs to the task
                        // (the thread context could also belong to a completed task; in this case we don't
                        // need to do anything).
                        var asyncCustomActivityLoggingContext = (AsyncCustomActivityLoggingContext)context;
                        if ( asyncCustomActivityLoggingContext.Task != task )
                        {
                            done = true;
                            break;
                        }
                        
                        // This context is owned by the task on the thread being suspended.
                        var ancestor = context.ActivationContext;
                        contexts ??= new List<AsyncCustomActivityLoggingContext>();
                        contexts.Add( asyncCustomActivityLoggingContext );
                        asyncCustomActivityLoggingContext.Suspend();
                        context = ancestor;
                        break;

                    default:
                        throw new AssertionFailedException( string.Format( CultureInfo.InvariantCulture, "Invalid context {0} while suspending a task.", context ) );
                }
            }

            if ( contexts != null )
            {
                this.taskToSuspendedContextsMap.Add( task, contexts );
            }
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        protected virtual void Dispose( bool disposing )
        {
            if ( this.handle >= 0 )
            {
                AwaitInstrumentationServices.AsyncMethodSuspended -= this.OnAsyncMethodSuspended;
                AwaitInstrumentationServices.AsyncMethodResumed -= this.OnAsyncMethodResumed;


                LoggingBackend?[] currentBackends, newBackends;
                do
                {
                    currentBackends = backends;
                    newBackends = (LoggingBackend?[])currentBackends.Clone();
                    // Allow the garbage collection of this instance by replacing the reference with null
                    newBackends[this.handle] = null;
                } while ( Interlocked.CompareExchange( ref backends, newBackends, currentBackends ) != currentBackends );

                this.handle = -1;

                this.contextStringBuilderPool?.Dispose();
            }
        }
    }
}
