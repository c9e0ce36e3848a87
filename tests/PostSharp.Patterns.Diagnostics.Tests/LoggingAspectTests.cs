/*
 * Tests the threading-instrumentation policy's interception methods by calling them directly, with
 * no woven code. Each test builds a MethodInterceptionArgsImpl around a hand-written MethodBinding
 * that calls the real target. It passes those args to one policy method, then checks the return
 * value and what the policy recorded in TaskInfoRegistry or wrote through the console backend.
 * xUnit creates a new instance for each test, so Dispose runs after every test and clears any
 * backend a test installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics.Backends.Console;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Tests
{
    public class LoggingAspectTests : IDisposable
    {
        public void Dispose() => LoggingServices.DefaultBackend = null;

        public class Worker
        {
            public Task<int> ComputeAsync( int x ) => Task.FromResult( x * 2 );
        }

        // The binding class that the weaver generates for Worker.ComputeAsync.
        private sealed class ComputeBinding : MethodBinding<Task<int>>
        {
            public static readonly ComputeBinding Singleton = new ComputeBinding();

            /// <summary>
            /// Casts the instance to Worker and the arguments to Arguments&lt;int&gt;, so args
            /// built for this binding must carry a Worker and exactly that argument type, or the
            /// cast throws InvalidCastException.
            /// </summary>
            public override Task<int> Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ( (Worker) instance ).ComputeAsync( ( (Arguments<int>) arguments ).Arg0 );
        }

        [Fact]
        public void ThreadingPolicy_RegistersTheMethodThatReturnedATask()
        {
            var method = typeof(Worker).GetMethod( nameof(Worker.ComputeAsync) );
            // Arg0 = 21, so ComputeAsync returns an already completed task whose result is 21 * 2
            // = 42.
            var args = new MethodInterceptionArgsImpl<Task<int>>( new Worker(), new Arguments<int> { Arg0 = 21 } )
                       {
                           // Method is set because the registry records it with the task, and the
                           // test checks that it is the very same MethodInfo object.
                           TypedBinding = ComputeBinding.Singleton, Method = method
                       };

            // The policy invokes the target through TypedBinding and leaves the task it got in
            // args.ReturnValue.
            ThreadingInstrumentationPolicy.InterceptMethodsReturningTask( args );

            var task = (Task<int>) args.ReturnValue;
            // Result does not block here, because Task.FromResult returns a completed task.
            Assert.Equal( 42, task.Result );
            var info = TaskInfoRegistry.GetTaskInfo( task );
            Assert.Equal( TaskInfoKind.Method, info.Kind );
            Assert.Same( method, info.Method );
        }

        // The binding class that the weaver generates for Task.WhenAll(IEnumerable<Task>).
        private sealed class WhenAllBinding : MethodBinding<Task>
        {
            public static readonly WhenAllBinding Singleton = new WhenAllBinding();

            public override Task Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => Task.WhenAll( ( (Arguments<IEnumerable<Task>>) arguments ).Arg0 );
        }

        [Fact]
        public void ThreadingPolicy_RegistersWhenAllOverAList()
        {
            // Installs a console backend for this test only; Dispose clears it afterwards.
            LoggingServices.DefaultBackend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
            var tasks = new List<Task> { Task.FromResult( 1 ), Task.FromResult( 2 ) };
            // The instance is null because Task.WhenAll is static and WhenAllBinding never reads
            // the instance.
            var args = new MethodInterceptionArgsImpl<Task>( null, new Arguments<IEnumerable<Task>> { Arg0 = tasks } )
                       {
                           TypedBinding = WhenAllBinding.Singleton
                       };

            ThreadingInstrumentationPolicy.TaskEnhancements.WhenAll( args );

            var info = TaskInfoRegistry.GetTaskInfo( (Task) args.ReturnValue );
            Assert.Equal( TaskInfoKind.WhenAll, info.Kind );
            // Assert.Equal compares the sequences element by element, so the registry must keep
            // the same two tasks in the same order.
            Assert.Equal( tasks, info.Tasks );
        }
    
        // The binding class that the weaver generates for ThreadPool.QueueUserWorkItem(WaitCallback).
        private sealed class QueueBinding : MethodBinding<bool>
        {
            public static readonly QueueBinding Singleton = new QueueBinding();

            public override bool Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ThreadPool.QueueUserWorkItem( ( (Arguments<WaitCallback>) arguments ).Arg0 );
        }

        [Fact]
        public void ThreadingPolicy_LogsAQueuedWorkItemAndItsExecution()
        {
            var output = new StringWriter();
            string text;
            // The console is swapped for a StringWriter so the console backend's records can be
            // read back as text.
            var oldOut = System.Console.Out;
            System.Console.SetOut( output );

            try
            {
                LoggingServices.DefaultBackend = new ConsoleLoggingBackend { Options = { Theme = ConsoleThemes.None } };
                var done = new ManualResetEventSlim();
                // The callback sets the event, so the test can wait for the work item to actually
                // run on a pool thread.
                var args = new MethodInterceptionArgsImpl<bool>( null, new Arguments<WaitCallback> { Arg0 = _ => done.Set() } )
                           {
                               TypedBinding = QueueBinding.Singleton,
                               Method = typeof(ThreadPool).GetMethod( nameof(ThreadPool.QueueUserWorkItem), new[] { typeof(WaitCallback) } )
                           };

                ThreadingInstrumentationPolicy.ThreadPoolEnhancements.QueueUserWorkItem( args );

                // QueueUserWorkItem returns true once the item is queued, and the policy passes
                // that value through.
                Assert.True( args.TypedReturnValue );
                // If the callback has not run within 5000 ms, Wait returns false and the test
                // fails.
                Assert.True( done.Wait( 5000 ) );

                // The Execute activity closes after the callback returns.
                SpinWait.SpinUntil( () => output.ToString().Contains( "Execute(" ) && output.ToString().Contains( ") | Succeeded." ), 5000 );
            }
            finally
            {
                // Restoring the console in finally means a failed assertion cannot leave later
                // tests writing into this StringWriter.
                System.Console.SetOut( oldOut );
                text = output.ToString();
            }

            // The queuing call and the work item each run in an activity of their own.
            Assert.Matches( @"ThreadPool\.QueueUserWorkItem\(Method = \{[^\n]*\}\) \| Succeeded: Enqueued\.", text );
            // Together with the previous assertion, this shows that both the queuing call and the
            // executed callback closed their activities with Succeeded.
            Assert.Matches( @"ThreadingInstrumentationPolicy\.Execute\(Method = \{[^\n]*\}\) \| Succeeded\.", text );
        }
    }
}
