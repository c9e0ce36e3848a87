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

        // A location-interception aspect on an int field, read through its address (string concatenation, ToString()), inside
        // and outside its type, on an instance and a static field: the getter's advice is seen each time, as for a read by value.
        [Fact]
        public void AnInterceptedFieldReadThroughItsAddressGoesThroughTheAdvice()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;

[Serializable]
public class Plus : LocationInterceptionAspect
{
    public override void OnGetValue( LocationInterceptionArgs args ) { args.ProceedGetValue(); args.Value = (int) args.Value + 1000; Console.WriteLine( ""get "" + args.LocationName ); }
}

class Sensor
{
    [Plus] public int Level;
    [Plus] public static int Count;
    public string Show() { return ""inside="" + this.Level; }
}

static class Program
{
    static int Main()
    {
        Sensor s = new Sensor();
        s.Level = 7;
        Sensor.Count = 3;
        Console.WriteLine( ""level="" + s.Level );
        Console.WriteLine( s.Level.ToString() );
        Console.WriteLine( ""count="" + Sensor.Count );
        Console.WriteLine( s.Show() );
        Console.WriteLine( s.Level );
        return 0;
    }
}" );

            Assert.Equal( "get Level\nlevel=1007\nget Level\n1007\nget Count\ncount=1003\nget Level\ninside=1007\nget Level\n1007\n", output );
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
