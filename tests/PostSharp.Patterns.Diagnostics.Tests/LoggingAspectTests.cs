using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Tests
{
    public class LoggingAspectTests
    {
        public class Worker
        {
            public Task<int> ComputeAsync( int x ) => Task.FromResult( x * 2 );
        }

        // The binding class that the weaver generates for Worker.ComputeAsync.
        private sealed class ComputeBinding : MethodBinding<Task<int>>
        {
            public static readonly ComputeBinding Singleton = new ComputeBinding();

            public override Task<int> Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ( (Worker) instance ).ComputeAsync( ( (Arguments<int>) arguments ).Arg0 );
        }

        [Fact]
        public void ThreadingPolicy_RegistersTheMethodThatReturnedATask()
        {
            var method = typeof(Worker).GetMethod( nameof(Worker.ComputeAsync) );
            var args = new MethodInterceptionArgsImpl<Task<int>>( new Worker(), new Arguments<int> { Arg0 = 21 } )
                       {
                           TypedBinding = ComputeBinding.Singleton, Method = method
                       };

            ThreadingInstrumentationPolicy.InterceptMethodsReturningTask( args );

            var task = (Task<int>) args.ReturnValue;
            Assert.Equal( 42, task.Result );
            var info = TaskInfoRegistry.GetTaskInfo( task );
            Assert.Equal( TaskInfoKind.Method, info.Kind );
            Assert.Same( method, info.Method );
        }
    }
}
