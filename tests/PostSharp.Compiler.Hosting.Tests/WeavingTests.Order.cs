using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // The event broker stands nearest the event's accessors (its dependency orders it after every other
        // transformation; the fire method's order is reversed): the aspect sees each handler added, invoked and removed,
        // not the delegate the broker subscribes in its place.
        [Fact]
        public void AnEventInterceptionAspectSeesEachHandlerThroughTheBroker()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;

[Serializable]
public class Ev : EventInterceptionAspect
{
    public override void OnAddHandler( EventInterceptionArgs args ) { Console.WriteLine( ""add "" + args.Handler.Method.Name ); args.ProceedAddHandler(); }
    public override void OnRemoveHandler( EventInterceptionArgs args ) { Console.WriteLine( ""remove "" + args.Handler.Method.Name ); args.ProceedRemoveHandler(); }
    public override void OnInvokeHandler( EventInterceptionArgs args ) { Console.WriteLine( ""invoke "" + args.Handler.Method.Name ); args.ProceedInvokeHandler(); }
}

class C
{
    [Ev] public event EventHandler E;
    public void Raise() { E?.Invoke( this, EventArgs.Empty ); }
}

static class Program
{
    static void H1( object s, EventArgs e ) { Console.WriteLine( ""h1"" ); }
    static void H2( object s, EventArgs e ) { Console.WriteLine( ""h2"" ); }

    static int Main() { C c = new C(); c.E += H1; c.E += H2; c.Raise(); c.E -= H1; c.Raise(); return 0; }
}" );

            Assert.Equal( "add H1\nadd H2\ninvoke H1\nh1\ninvoke H2\nh2\nremove H1\ninvoke H2\nh2\n", output );
        }

        // Two aspects without advices, one declared After the other, on one method: a dependency graph of a single edge
        // is sorted (the resolver's check of commuting neighbours starts below every value the graph gives).
        [Fact]
        public void TwoAspectsWithoutAdvicesAndADependencyAreOrdered()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;

[Serializable] public class A : MethodLevelAspect { }

[Serializable] [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(A) )]
public class B : MethodLevelAspect { }

static class Program
{
    [B] [A] static void Run() { Console.WriteLine( ""run"" ); }
    static int Main() { Run(); return 0; }
}" );

            Assert.Equal( "run\n", output );
        }

        // The profiling aspect (built into the IDE package) beside the settings library's exception handler, which provides
        // the main-thread monitor: their order rules leave no cycle (monitor, handler, profile), so the method is woven and
        // its run profiled.
        [Fact]
        public void TheProfileAspectIsOrderedWithTheExceptionHandlerAndItsMainThreadMonitor()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Settings.Profiling;

static class Program
{
    [Profile] [ExceptionHandler] static void Run() { Console.WriteLine( ""run"" ); }
    static int Main() { Run(); Console.WriteLine( ProfileAttribute.CollectedData ); return 0; }
}", "PostSharp.VisualStudio.Package", "PostSharp.Settings.Support", "PostSharp.Settings.Abstractions" );

            Assert.StartsWith( "run\nProgram.Run: SamplesCount 1,", output );
        }
    }
}
