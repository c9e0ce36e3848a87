/*
 * Calls the advice methods of three sample aspects directly, with hand-built argument objects
 * instead of woven code. The security test changes the thread's principal between calls and
 * restores it afterwards. The thread-pool test gives the interception a binding that runs a
 * worker, then waits for the worker's signal and compares thread ids.
 */
using System;
using System.Security.Principal;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using TorvoLin.Aspects;
using Xunit;

namespace TorvoLin.Aspects.Tests
{
    public class SampleAspectTests
    {
        [Fact]
        public void AuthorizedAspectLetsOnlyCallersInTheRoleIntoTheMethod()
        {
            // Saved so the finally block can put back the principal the test thread had before,
            // leaving other tests on that thread unaffected.
            IPrincipal previous = Thread.CurrentPrincipal;

            try
            {
                var aspect = new AuthorizedAttribute( "admin" );
                var args = new MethodExecutionArgs( null, Arguments.Empty );

                Thread.CurrentPrincipal = new GenericPrincipal( new GenericIdentity( "ann" ), new[] { "admin" } );
                aspect.OnEntry( args );

                Thread.CurrentPrincipal = new GenericPrincipal( new GenericIdentity( "bob" ), new[] { "user" } );
                Assert.Throws<UnauthorizedAccessException>( () => aspect.OnEntry( args ) );

                // An empty name gives a GenericIdentity whose IsAuthenticated is false, so the
                // authentication aspect has to reject it.
                Thread.CurrentPrincipal = new GenericPrincipal( new GenericIdentity( "" ), new string[0] );
                Assert.Throws<UnauthorizedAccessException>( () => new AuthenticatedAttribute().OnEntry( args ) );
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        private sealed class Worker
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public int ThreadId;

            public void Work()
            {
                this.ThreadId = Thread.CurrentThread.ManagedThreadId;
                this.Done.Set();
            }
        }

        private sealed class WorkBinding : MethodBinding
        {
            /// <summary>
            /// Runs in place of the method body when the interception invokes its binding: it casts
            /// the intercepted instance back to the Worker and calls Work, ignoring the arguments.
            /// </summary>
            public override void Invoke( ref object instance, Arguments arguments, object aspectArgs ) => ( (Worker) instance ).Work();
        }

        [Fact]
        public void RunOnThreadPoolRunsTheMethodOnAPoolThread()
        {
            var worker = new Worker();
            var args = new MethodInterceptionArgsImpl( worker, Arguments.Empty ) { TypedBinding = new WorkBinding() };

            new RunOnThreadPoolAttribute().OnInvoke( args );

            // The ten-second limit makes a call that never runs fail instead of hanging, and the
            // thread check shows the call did not run inline.
            Assert.True( worker.Done.Wait( TimeSpan.FromSeconds( 10 ) ) );
            Assert.NotEqual( Thread.CurrentThread.ManagedThreadId, worker.ThreadId );
        }
    }
}
