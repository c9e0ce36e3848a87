using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;
using Xunit;

namespace PostSharp.Tests
{
    // The advices are called here the way the woven code calls them: the woven method creates the advice
    // arguments, sets the binding singleton that the weaver generates, calls the advice and reads back the flow
    // behavior and return value.
    public class AdviceTests
    {
        private sealed class TraceAspect : OnMethodBoundaryAspect
        {
            public readonly List<string> Calls = new List<string>();

            public override void OnEntry( MethodExecutionArgs args )
            {
                this.Calls.Add( "entry " + args.Method.Name + "(" + args.Arguments[0] + ")" );
                args.MethodExecutionTag = "tag";
            }

            public override void OnSuccess( MethodExecutionArgs args )
            {
                this.Calls.Add( "success " + args.ReturnValue + " " + args.MethodExecutionTag );
            }

            public override void OnException( MethodExecutionArgs args )
            {
                this.Calls.Add( "exception " + args.Exception.Message );
                if ( args.Exception is ArgumentException )
                {
                    args.FlowBehavior = FlowBehavior.Return;
                    args.ReturnValue = -1;
                }
            }

            public override void OnExit( MethodExecutionArgs args )
            {
                this.Calls.Add( "exit" );
            }
        }

        private static readonly TraceAspect traceAspect = new TraceAspect();
        private static readonly MethodBase divideMethod = typeof(AdviceTests).GetMethod( nameof(DivideOriginal), BindingFlags.NonPublic | BindingFlags.Static );

        private static int DivideOriginal( int a, int b )
        {
            if ( b < 0 )
                throw new ArgumentException( "negative" );

            return a / b;
        }

        // The woven form of Divide with the OnMethodBoundaryAspect.
        private static int Divide( int a, int b )
        {
            MethodExecutionArgs args = new MethodExecutionArgs( null, new Arguments<int, int> { Arg0 = a, Arg1 = b } );
            args.Method = divideMethod;
            traceAspect.OnEntry( args );
            try
            {
                int result = DivideOriginal( a, b );
                args.ReturnValue = result;
                traceAspect.OnSuccess( args );
                return (int) args.ReturnValue;
            }
            catch ( Exception e )
            {
                args.Exception = e;
                traceAspect.OnException( args );
                switch ( args.FlowBehavior )
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        return (int) args.ReturnValue;
                    case FlowBehavior.ThrowException:
                        throw args.Exception;
                    default:
                        throw;
                }
            }
            finally
            {
                traceAspect.OnExit( args );
            }
        }

        [Fact]
        public void OnMethodBoundaryAspectRunsItsAdvicesAroundTheMethod()
        {
            traceAspect.Calls.Clear();
            Assert.Equal( 3, Divide( 6, 2 ) );
            Assert.Equal( -1, Divide( 6, -2 ) );
            Assert.Throws<DivideByZeroException>( () => Divide( 6, 0 ) );

            Assert.Equal(
                new[]
                {
                    "entry DivideOriginal(6)", "success 3 tag", "exit",
                    "entry DivideOriginal(6)", "exception negative", "exit",
                    "entry DivideOriginal(6)", "exception Attempted to divide by zero.", "exit"
                },
                traceAspect.Calls );
        }

        private sealed class Counter
        {
            public int Total;

            public int AddOriginal( int value )
            {
                this.Total += value;
                return this.Total;
            }
        }

        private sealed class AddBinding : MethodBinding<int>
        {
            public static readonly AddBinding singleton = new AddBinding();

            public override int Invoke( ref object instance, Arguments arguments, object aspectArgs )
            {
                return ( (Counter) instance ).AddOriginal( ( (Arguments<int>) arguments ).Arg0 );
            }
        }

        private sealed class RetryTwiceAspect : MethodInterceptionAspect
        {
            public override void OnInvoke( MethodInterceptionArgs args )
            {
                // Calls the method once with its arguments, then once more with the argument doubled.
                args.Proceed();
                object first = args.ReturnValue;
                args.Arguments[0] = (int) args.Arguments[0] * 2;
                args.ReturnValue = (int) args.Invoke( args.Arguments ) + (int) first;
            }
        }

        [Fact]
        public void MethodInterceptionAspectProceedsThroughTheBinding()
        {
            Counter counter = new Counter();
            MethodInterceptionArgsImpl<int> args = new MethodInterceptionArgsImpl<int>( counter, new Arguments<int> { Arg0 = 5 } );
            args.TypedBinding = AddBinding.singleton;

            new RetryTwiceAspect().OnInvoke( args );

            Assert.Equal( 15, counter.Total );
            Assert.Equal( 5 + 15, args.TypedReturnValue );
            Assert.Same( AddBinding.singleton, args.Binding );
        }

        private sealed class Person
        {
            public string nameField;
        }

        private sealed class NameBinding : LocationBinding<string>
        {
            public static readonly NameBinding singleton = new NameBinding();

            public override LocationInfo LocationInfo
            {
                get { return new LocationInfo( typeof(Person).GetField( "nameField" ) ); }
            }

            public override string GetValue( ref object instance, Arguments index, object aspectArgs )
            {
                return ( (Person) instance ).nameField;
            }

            public override void SetValue( ref object instance, Arguments index, string value, object aspectArgs )
            {
                ( (Person) instance ).nameField = value;
            }
        }

        private sealed class TrimAspect : LocationInterceptionAspect
        {
            public override void OnGetValue( LocationInterceptionArgs args )
            {
                args.ProceedGetValue();
                args.Value = args.Value ?? "";
            }

            public override void OnSetValue( LocationInterceptionArgs args )
            {
                args.Value = ( (string) args.Value ).Trim();
                args.ProceedSetValue();
            }
        }

        private static LocationInterceptionArgsImpl<string> CreateNameArgs( Person person )
        {
            LocationInterceptionArgsImpl<string> args = new LocationInterceptionArgsImpl<string>( person, Arguments.Empty );
            args.TypedBinding = NameBinding.singleton;
            args.LocationName = "Name";
            return args;
        }

        [Fact]
        public void LocationInterceptionAspectGetsAndSetsThroughTheBinding()
        {
            Person person = new Person();
            TrimAspect aspect = new TrimAspect();

            LocationInterceptionArgsImpl<string> getArgs = CreateNameArgs( person );
            aspect.OnGetValue( getArgs );
            Assert.Equal( "", getArgs.TypedValue );

            LocationInterceptionArgsImpl<string> setArgs = CreateNameArgs( person );
            setArgs.TypedValue = "  Ada ";
            aspect.OnSetValue( setArgs );
            Assert.Equal( "Ada", person.nameField );
            Assert.Equal( "Ada", setArgs.GetCurrentValue() );
        }

        [Fact]
        public void ArgumentsRejectPositionsOutOfRange()
        {
            Arguments arguments = new Arguments<int, string> { Arg0 = 1, Arg1 = "a" };
            Assert.Equal( new object[] { 1, "a" }, arguments.ToArray() );
            Assert.Throws<ArgumentOutOfRangeException>( () => arguments[2] );
            Assert.Throws<ArgumentOutOfRangeException>( () => Arguments.Empty[0] = 1 );

            Arguments copy = new ArgumentsArray( new object[] { 1, 2 } ).Clone();
            copy[0] = 3;
            Assert.Equal( new object[] { 3, 2 }, copy.ToArray() );
        }
    }
}
