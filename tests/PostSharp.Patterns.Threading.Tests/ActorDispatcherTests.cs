/*
 * Checks the actor dispatcher. Work queued with BeginInvoke runs one item at a time, in queue
 * order, on the dispatcher's own context, while Invoke queues an item and waits for it. A failing
 * queued item goes to the static unhandled-exception event and the queue keeps running, whereas
 * Invoke passes its own item's exception to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

// One class at a time, as the runtime, model and IDE tests: Mono's test host crashed once with them in parallel.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Patterns.Threading.Tests
{
    public class ActorDispatcherTests
    {
        [Fact]
        public void RunsQueuedWorkInOrderOnItsOwnContext()
        {
            var dispatcher = new ActorDispatcher();
            var log = new List<int>();
            var concurrent = 0;
            var overlaps = 0;

            // The test thread is not the dispatcher's, so access is denied here.
            Assert.False( dispatcher.CheckAccess() );

            for ( var i = 0; i < 200; i++ )
            {
                dispatcher.BeginInvoke( state =>
                {
                    // The shared counter climbs above one only if two items run at once, and each
                    // such case is counted as an overlap.
                    if ( Interlocked.Increment( ref concurrent ) > 1 )
                    {
                        Interlocked.Increment( ref overlaps );
                    }

                    Assert.True( dispatcher.CheckAccess() );
                    // The list is written from the items without a lock; the order check below
                    // relies on the items not overlapping.
                    log.Add( (int) state );
                    Interlocked.Decrement( ref concurrent );
                }, i );
            }

            // Invoke waits for its own item, queued after all the others.
            var wasOnDispatcher = false;
            // Invoke queues behind the 200 items, so when it returns they have all run; its item
            // also sees the dispatcher's context as current.
            dispatcher.Invoke( _ => wasOnDispatcher = dispatcher.CheckAccess() && SynchronizationContext.Current == dispatcher.SynchronizationContext, null );

            Assert.True( wasOnDispatcher );
            Assert.Equal( 0, overlaps );
            Assert.Equal( 200, log.Count );
            for ( var i = 0; i < 200; i++ )
            {
                Assert.Equal( i, log[i] );
            }
        }

        [Fact]
        public void FailingWorkItemIsReportedAndTheQueueGoesOn()
        {
            var dispatcher = new ActorDispatcher();
            Exception reported = null;
            EventHandler<ThreadingUnhandledExceptionEventArgs> handler = ( sender, args ) =>
            {
                // The event is static and shared, so only errors from this dispatcher are taken
                // and marked handled.
                if ( sender == dispatcher )
                {
                    reported = args.Exception;
                    args.IsHandled = true;
                }
            };

            ThreadingServices.UnhandledException += handler;
            try
            {
                dispatcher.BeginInvoke( _ => throw new InvalidOperationException( "boom" ), null );
                var ranAfter = false;
                dispatcher.Invoke( _ => ranAfter = true, null );

                Assert.True( ranAfter );
                Assert.IsType<InvalidOperationException>( reported );
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from outliving the test.
                ThreadingServices.UnhandledException -= handler;
            }

            // Invoke gives the exception of its own item back to its caller.
            Assert.Throws<ArgumentException>( () => dispatcher.Invoke( _ => throw new ArgumentException(), null ) );
        }
    }
}
