/*
 * Drives the aspect runtime classes with hand-written calls, the ones a weaver emits around a
 * small Target class. WovenAdd plays the boundary sequence of entry, body, success or exception,
 * and exit on one shared MethodExecutionArgs. The interception tests build the Impl argument
 * objects themselves and give them a singleton binding that casts the instance and forwards to
 * Target. Each aspect logs into or changes its own instance, so a test can assert the full order
 * of calls. The assembly attribute turns off parallel test runs for the whole assembly, which
 * matters because other tests change process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Tests
{
    // The calls below are those that the weaver writes into an advised method (see the woven code kept in the parts).
    public class AspectAdviceTests
    {
        private class Target
        {
            public int Total;

            public int Add( int a, int b )
            {
                // A negative b throws before Total changes, so the failing call in the boundary
                // test leaves Total at 5.
                if ( b < 0 )
                    throw new ArgumentOutOfRangeException( nameof(b) );

                this.Total += a + b;
                return this.Total;
            }

            private string name = "initial";

            public string Name { get => this.name; set => this.name = value; }
        }

        private class TraceAspect : OnMethodBoundaryAspect
        {
            public readonly List<string> Log = new List<string>();

            public override void OnEntry( MethodExecutionArgs args )
            {
                // The tag set here is read back in OnExit, which shows that one args object is
                // carried through all four advices.
                args.MethodExecutionTag = "tag";
                this.Log.Add( $"entry {args.Method.Name}({args.Arguments[0]}, {args.Arguments[1]})" );
            }

            public override void OnSuccess( MethodExecutionArgs args ) => this.Log.Add( $"success {args.ReturnValue}" );

            public override void OnException( MethodExecutionArgs args )
            {
                this.Log.Add( "exception " + args.Exception.GetType().Name );
                // Return together with ReturnValue -1 makes WovenAdd swallow the exception and
                // return -1.
                args.FlowBehavior = FlowBehavior.Return;
                args.ReturnValue = -1;
            }

            public override void OnExit( MethodExecutionArgs args ) => this.Log.Add( "exit " + args.MethodExecutionTag );
        }

        // What the weaver makes of Target.Add with TraceAspect applied.
        private static int WovenAdd( Target target, TraceAspect aspect, int a, int b )
        {
            // The body reads its arguments back from this object, so an OnEntry that changed Arg0
            // or Arg1 would change what Add receives.
            var arguments = new Arguments<int, int> { Arg0 = a, Arg1 = b };
            var args = new MethodExecutionArgs( target, arguments ) { Method = typeof(Target).GetMethod( nameof(Target.Add) ) };
            aspect.OnEntry( args );
            int returnValue;

            try
            {
                returnValue = target.Add( arguments.Arg0, arguments.Arg1 );
                args.ReturnValue = returnValue;
                aspect.OnSuccess( args );
                // ReturnValue is read back after OnSuccess so that the advice can replace the
                // result; the value must still be an int for the cast to succeed.
                returnValue = (int) args.ReturnValue;
            }
            catch ( Exception e )
            {
                args.Exception = e;
                aspect.OnException( args );

                // For Continue and Return, the advice's ReturnValue is used. For ThrowException,
                // args.Exception is thrown, and an advice may have replaced it. Any other value
                // rethrows the original exception unchanged.
                switch ( args.FlowBehavior )
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        returnValue = (int) args.ReturnValue;
                        break;

                    case FlowBehavior.ThrowException:
                        throw args.Exception;

                    default:
                        throw;
                }
            }
            finally
            {
                // Placed in finally, so OnExit runs after success, after a swallowed exception and
                // after a rethrown one.
                aspect.OnExit( args );
            }

            return returnValue;
        }

        [Fact]
        public void OnMethodBoundaryAdvicesRunAroundTheMethodAndCanSwallowItsException()
        {
            var target = new Target();
            var aspect = new TraceAspect();

            Assert.Equal( 5, WovenAdd( target, aspect, 2, 3 ) );
            // Trace: b is -3, so the guard throws; OnException sets Return and -1, so -1 comes
            // back and Total stays 5.
            Assert.Equal( -1, WovenAdd( target, aspect, 2, -3 ) );

            Assert.Equal( new[]
                          {
                              "entry Add(2, 3)", "success 5", "exit tag",
                              "entry Add(2, -3)", "exception ArgumentOutOfRangeException", "exit tag"
                          },
                          aspect.Log );
        }

        private class DoublingAspect : MethodInterceptionAspect
        {
            public override void OnInvoke( MethodInterceptionArgs args )
            {
                // The argument is doubled before Proceed, so the binding passes the new value to
                // Add.
                args.Arguments[0] = (int) args.Arguments[0] * 2;
                args.Proceed();
                args.ReturnValue = (int) args.ReturnValue + 1000;
            }
        }

        // The binding class that the weaver generates for Target.Add.
        private sealed class AddBinding : MethodBinding<int>
        {
            public static readonly AddBinding Singleton = new AddBinding();

            public override int Invoke( ref object instance, Arguments arguments, object aspectArgs )
            {
                // The cast needs an Arguments<int,int>; any other arguments shape throws
                // InvalidCastException.
                var typed = (Arguments<int, int>) arguments;
                return ( (Target) instance ).Add( typed.Arg0, typed.Arg1 );
            }
        }

        [Fact]
        public void MethodInterceptionProceedsThroughTheBindingWithChangedArguments()
        {
            var target = new Target();
            var args = new MethodInterceptionArgsImpl<int>( target, new Arguments<int, int> { Arg0 = 4, Arg1 = 1 } )
                       {
                           TypedBinding = AddBinding.Singleton,
                           Method = typeof(Target).GetMethod( nameof(Target.Add) )
                       };

            new DoublingAspect().OnInvoke( args );

            // Trace: Arg0 4 is doubled to 8, and adding Arg1 1 gives Total 9. Add returns 9, and
            // the advice adds 1000 to give 1009.
            Assert.Equal( 9, target.Total );
            Assert.Equal( 1009, args.TypedReturnValue );

            // Invoke calls the body with other arguments and leaves the return value of the interception alone.
            Assert.Equal( 12, args.Invoke( new Arguments<int, int> { Arg0 = 1, Arg1 = 2 } ) );
            // Trace: Invoke adds 1 + 2 to the Total of 9, which gives the 12 above.
            Assert.Equal( 1009, args.ReturnValue );
        }

        private class UpperCaseAspect : LocationInterceptionAspect
        {
            public override void OnGetValue( LocationInterceptionArgs args )
            {
                args.ProceedGetValue();
                args.Value = ( (string) args.Value ).ToUpperInvariant();
            }

            public override void OnSetValue( LocationInterceptionArgs args )
            {
                // A null value returns before ProceedSetValue, so the binding's SetValue is never
                // reached.
                if ( args.Value == null )
                    return;

                // The location name becomes a prefix, so setting "abc" stores "Name:abc".
                args.Value = args.LocationName + ":" + args.Value;
                args.ProceedSetValue();
            }
        }

        // The binding class that the weaver generates for Target.Name.
        private sealed class NameBinding : LocationBinding<string>
        {
            public static readonly NameBinding Singleton = new NameBinding();

            public override string GetValue( ref object instance, Arguments index, object aspectArgs ) => ( (Target) instance ).Name;

            public override void SetValue( ref object instance, Arguments index, string value, object aspectArgs ) => ( (Target) instance ).Name = value;
        }

        private static string WovenGetName( Target target, UpperCaseAspect aspect )
        {
            // A plain property has no index, so Arguments.Empty is passed; NameBinding ignores the
            // index.
            var args = new LocationInterceptionArgsImpl<string>( target, Arguments.Empty ) { TypedBinding = NameBinding.Singleton, LocationName = "Name" };
            aspect.OnGetValue( args );
            return args.TypedValue;
        }

        private static void WovenSetName( Target target, UpperCaseAspect aspect, string value )
        {
            var args = new LocationInterceptionArgsImpl<string>( target, Arguments.Empty ) { TypedBinding = NameBinding.Singleton, LocationName = "Name" };
            args.TypedValue = value;
            aspect.OnSetValue( args );
        }

        [Fact]
        public void LocationInterceptionReadsAndWritesThroughTheBinding()
        {
            var target = new Target();
            var aspect = new UpperCaseAspect();

            Assert.Equal( "INITIAL", WovenGetName( target, aspect ) );

            WovenSetName( target, aspect, "abc" );
            Assert.Equal( "Name:abc", target.Name );

            // The advice does not proceed: the location keeps its value.
            WovenSetName( target, aspect, null );
            // The null set left "Name:abc" in place, and the getter advice upper-cases it on read.
            Assert.Equal( "NAME:ABC", WovenGetName( target, aspect ) );
        }
    }
}
