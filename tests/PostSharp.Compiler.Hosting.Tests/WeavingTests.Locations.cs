using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // A location-interception aspect on a field, on an automatic property and on a property without setter: the
        // advices see the location's name and value around ProceedGetValue and ProceedSetValue.
        [Fact]
        public void ALocationInterceptionAspectInterceptsTheGetAndSetOfAFieldAndAProperty()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;

[Serializable]
public class Loc : LocationInterceptionAspect
{
    public override void OnGetValue( LocationInterceptionArgs args ) { args.ProceedGetValue(); Console.WriteLine( ""get "" + args.LocationName + ""="" + args.Value ); }
    public override void OnSetValue( LocationInterceptionArgs args ) { Console.WriteLine( ""set "" + args.LocationName + ""="" + args.Value ); args.ProceedSetValue(); }
}

class C
{
    [Loc] public int F;
    [Loc] public string P { get; set; }
    [Loc] public int R { get { return 7; } }
}

static class Program
{
    static int Main()
    {
        C c = new C();
        c.F = 5;
        Console.WriteLine( c.F );
        c.P = ""x"";
        Console.WriteLine( c.P );
        Console.WriteLine( c.R );
        return 0;
    }
}" );

            Assert.Equal( "set F=5\nget F=5\n5\nset P=x\nget P=x\nx\nget R=7\n7\n", output );
        }

        // An event-interception aspect: the advices run around the adding, the invocation and the removal of a handler.
        [Fact]
        public void AnEventInterceptionAspectInterceptsTheAddInvokeAndRemoveOfAHandler()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;

[Serializable]
public class Ev : EventInterceptionAspect
{
    public override void OnAddHandler( EventInterceptionArgs args ) { Console.WriteLine( ""add "" + args.Event.Name ); args.ProceedAddHandler(); }
    public override void OnRemoveHandler( EventInterceptionArgs args ) { Console.WriteLine( ""remove"" ); args.ProceedRemoveHandler(); }
    public override void OnInvokeHandler( EventInterceptionArgs args ) { Console.WriteLine( ""invoke"" ); args.ProceedInvokeHandler(); }
}

class C
{
    [Ev] public event EventHandler E;
    public void Raise() { E?.Invoke( this, EventArgs.Empty ); }
}

static class Program
{
    static int Main()
    {
        C c = new C();
        EventHandler handler = ( s, e ) => Console.WriteLine( ""handler"" );
        c.E += handler;
        c.Raise();
        c.E -= handler;
        c.Raise();
        return 0;
    }
}" );

            Assert.Equal( "add E\ninvoke\nhandler\nremove\n", output );
        }
    }
}
