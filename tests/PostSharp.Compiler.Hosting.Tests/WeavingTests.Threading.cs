using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // The threading aspects, verified at run time: a [Reader] entry point waits for the [Writer] one that holds the
        // object, and a field written under a reader lock raises ThreadAccessException; a [ThreadAffine] object is used
        // from its thread, another thread gets ThreadMismatchException; an [Immutable] object's field, set by its
        // constructor, raises ObjectReadOnlyException when written afterwards.
        [Fact]
        public void ThreadingAspectsLetTheRightAccessesThroughAndRaiseTheLibrarysExceptionsOnWrongOnes()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Threading;
using PostSharp.Patterns.Threading;

[ReaderWriterSynchronized( RuntimeVerificationEnabled = true )]
public class Counter
{
    private int n;
    [Reader] public int Get() { return this.n; }
    [Writer] public void SlowIncrement( ManualResetEvent entered ) { int value = this.n; entered.Set(); Thread.Sleep( 300 ); this.n = value + 1; }
    [Reader] public int IncrementInReader() { return this.n++; }
}

[ThreadAffine( RuntimeVerificationEnabled = true )]
public class Affine { private int n = 2; public int Get() { return this.n; } }

[Immutable( RuntimeVerificationEnabled = true )]
public class Point { private int x; public Point( int x ) { this.x = x; } public int X => this.x; public int Move() { return ++this.x; } }

static class Program
{
    static string Try( Func<int> access ) { try { return access().ToString(); } catch ( Exception e ) { return e.GetType().Name; } }

    static int Main()
    {
        Counter counter = new Counter();
        ManualResetEvent entered = new ManualResetEvent( false );
        Thread writer = new Thread( () => counter.SlowIncrement( entered ) );
        writer.Start();
        entered.WaitOne();
        Console.WriteLine( counter.Get() + "" "" + Try( counter.IncrementInReader ) );
        writer.Join();

        Affine affine = new Affine();
        string other = null;
        Thread thread = new Thread( () => other = Try( affine.Get ) );
        thread.Start();
        thread.Join();
        Console.WriteLine( Try( affine.Get ) + "" "" + other );

        Point point = new Point( 1 );
        Console.WriteLine( point.X + "" "" + Try( point.Move ) );
        return 0;
    }
}", "PostSharp.Patterns.Common", "PostSharp.Patterns.Model", "PostSharp.Patterns.Threading" );

            Assert.Equal( "1 ThreadAccessException\n2 ThreadMismatchException\n1 ObjectReadOnlyException\n", output );
        }
    }
}
