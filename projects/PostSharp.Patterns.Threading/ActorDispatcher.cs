using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Dispatcher of an actor: runs the queued work items one at a time, in the order they were queued, on a thread of
    /// the thread pool. An exception thrown by a work item goes to <see cref="ThreadingServices.UnhandledException"/>;
    /// when no handler handles it, it is rethrown on a thread of its own and the queue goes on.
    /// </summary>
    public class ActorDispatcher : IDispatcher
    {
        [ThreadStatic]
        private static ActorDispatcher current;

        private readonly ConcurrentQueue<WorkItem> queue = new ConcurrentQueue<WorkItem>();
        private readonly DispatcherSynchronizationContext synchronizationContext;
        private int isProcessing;

        private struct WorkItem
        {
            public SendOrPostCallback Callback;
            public object State;
        }

        /// <summary>
        /// Initializes a new <see cref="ActorDispatcher"/>.
        /// </summary>
        public ActorDispatcher()
        {
            this.synchronizationContext = new DispatcherSynchronizationContext( this );
        }

        /// <inheritdoc />
        public bool CheckAccess() => current == this;

        /// <inheritdoc />
        public bool IsInvokeSupported => true;

        /// <inheritdoc />
        public SynchronizationContext SynchronizationContext => this.synchronizationContext;

        /// <inheritdoc />
        public void BeginInvoke( SendOrPostCallback action, object state )
        {
            if ( action == null )
            {
                throw new ArgumentNullException( nameof(action) );
            }

            this.queue.Enqueue( new WorkItem { Callback = action, State = state } );

            if ( Interlocked.CompareExchange( ref this.isProcessing, 1, 0 ) == 0 )
            {
                ThreadPool.UnsafeQueueUserWorkItem( s => ( (ActorDispatcher) s ).ProcessQueue(), this );
            }
        }

        /// <inheritdoc />
        public void Invoke( SendOrPostCallback action, object state )
        {
            if ( action == null )
            {
                throw new ArgumentNullException( nameof(action) );
            }

            if ( this.CheckAccess() )
            {
                action( state );
                return;
            }

            ExceptionDispatchInfo exception = null;
            using ( var completed = new ManualResetEventSlim() )
            {
                this.queue.Enqueue( new WorkItem
                {
                    Callback = s =>
                    {
                        try
                        {
                            action( s );
                        }
                        catch ( Exception e )
                        {
                            exception = ExceptionDispatchInfo.Capture( e );
                        }
                        finally
                        {
                            completed.Set();
                        }
                    },
                    State = state
                } );

                if ( Interlocked.CompareExchange( ref this.isProcessing, 1, 0 ) == 0 )
                {
                    ThreadPool.UnsafeQueueUserWorkItem( s => ( (ActorDispatcher) s ).ProcessQueue(), this );
                }

                completed.Wait();
            }

            exception?.Throw();
        }

        /// <summary>
        /// Gets a value telling whether no work item is queued or running.
        /// </summary>
        public bool IsQueueEmpty => this.queue.IsEmpty && Volatile.Read( ref this.isProcessing ) == 0;

        /// <summary>
        /// Called on the actor's thread each time the dispatcher has run every work item of its queue.
        /// </summary>
        protected virtual void OnQueueEmpty()
        {
        }

        private void ProcessQueue()
        {
            var previousDispatcher = current;
            var previousContext = SynchronizationContext.Current;
            current = this;
            SynchronizationContext.SetSynchronizationContext( this.synchronizationContext );

            try
            {
                while ( true )
                {
                    while ( this.queue.TryDequeue( out var item ) )
                    {
                        try
                        {
                            item.Callback( item.State );
                        }
                        catch ( Exception e )
                        {
                            if ( !ThreadingServices.RaiseUnhandledException( this, ThreadingUnhandledExceptionSource.Dispatch, null, false, e, out _ ) )
                            {
                                var unhandled = ExceptionDispatchInfo.Capture( e );
                                new Thread( () => unhandled.Throw() ).Start();
                            }
                        }
                    }

                    this.OnQueueEmpty();

                    Volatile.Write( ref this.isProcessing, 0 );

                    // Work queued after the queue was found empty and before the flag was cleared is processed here.
                    if ( this.queue.IsEmpty || Interlocked.CompareExchange( ref this.isProcessing, 1, 0 ) != 0 )
                    {
                        break;
                    }
                }
            }
            finally
            {
                current = previousDispatcher;
                SynchronizationContext.SetSynchronizationContext( previousContext );
            }
        }
    }
}
