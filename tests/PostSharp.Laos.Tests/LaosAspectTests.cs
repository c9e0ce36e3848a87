/*
 * Calls the advices of aspects written against the older API directly, with the current argument
 * objects, in the order that woven code would call them. The boundary test runs entry, the call,
 * and then the exception handler, which replaces the failure with a return value. The invocation
 * test runs an advice whose Proceed reaches the real method through a binding. Each test then
 * checks the values left on the shared args object.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Laos;
using Xunit;

namespace PostSharp.Laos.Tests
{
    // 1.x aspects receive their advices through the current API, the way woven code calls it.
    public class LaosAspectTests
    {
        private class Calculator
        {
            public int Divide( int a, int b ) => a / b;
        }

        [Serializable]
        private class DefaultOnErrorAspect : PostSharp.Laos.OnMethodBoundaryAspect
        {
            public readonly List<string> Log = new List<string>();

            public override void OnEntry( MethodExecutionEventArgs eventArgs )
            {
                this.Log.Add( "entry " + string.Join( ",", eventArgs.GetReadOnlyArgumentArray() ) );
                // The tag set on entry travels on the same args object, which is why the exception
                // handler logs tag 42.
                eventArgs.MethodExecutionTag = 42;
            }

            public override void OnException( MethodExecutionEventArgs eventArgs )
            {
                this.Log.Add( "exception " + eventArgs.Exception.GetType().Name + " tag " + eventArgs.MethodExecutionTag );
                eventArgs.ReturnValue = -1;
                // Asks for a normal return with value -1 instead of the exception; the test reads
                // both values back from args.
                eventArgs.FlowBehavior = FlowBehavior.Return;
            }
        }

        [Fact]
        public void BoundaryAdvicesOfThe1xApiSeeAndChangeTheCurrentArguments()
        {
            var aspect = new DefaultOnErrorAspect();
            var target = new Calculator();
            var args = new MethodExecutionArgs( target, new Arguments<int, int> { Arg0 = 1, Arg1 = 0 } )
                       {
                           Method = typeof(Calculator).GetMethod( nameof(Calculator.Divide) )
                       };

            aspect.OnEntry( args );

            // As woven code does, the caught exception is stored on args before the handler runs,
            // so the handler can read it.
            try
            {
                args.ReturnValue = target.Divide( 1, 0 );
            }
            catch ( Exception e )
            {
                args.Exception = e;
                aspect.OnException( args );
            }

            Assert.Equal( FlowBehavior.Return, args.FlowBehavior );
            Assert.Equal( -1, args.ReturnValue );
            Assert.Equal( new[] { "entry 1,0", "exception DivideByZeroException tag 42" }, aspect.Log );
        }

        [Serializable]
        private class CountingInvocationAspect : OnMethodInvocationAspect
        {
            public int Calls;

            public override void OnInvocation( MethodInvocationEventArgs eventArgs )
            {
                this.Calls++;
                eventArgs.Proceed();
                // Proceed calls the binding, which divides 8 by 2 to give 4; the advice multiplies
                // that by 10, so the test expects 40 and a single call.
                eventArgs.ReturnValue = (int) eventArgs.ReturnValue * 10;
            }
        }

        private sealed class DivideBinding : MethodBinding<int>
        {
            public override int Invoke( ref object instance, Arguments arguments, object aspectArgs )
            {
                // The binding receives the arguments as the untyped base and casts them to the
                // two-int form that the test created.
                var typed = (Arguments<int, int>) arguments;
                return ( (Calculator) instance ).Divide( typed.Arg0, typed.Arg1 );
            }
        }

        [Fact]
        public void InvocationAdviceOfThe1xApiProceedsThroughTheBinding()
        {
            var aspect = new CountingInvocationAspect();
            var args = new MethodInterceptionArgsImpl<int>( new Calculator(), new Arguments<int, int> { Arg0 = 8, Arg1 = 2 } )
                       {
                           TypedBinding = new DivideBinding()
                       };

            aspect.OnInvoke( args );

            Assert.Equal( 1, aspect.Calls );
            Assert.Equal( 40, args.TypedReturnValue );
        }
    }
}
