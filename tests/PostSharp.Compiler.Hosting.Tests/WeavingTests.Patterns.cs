using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // [CacheResult] woven and run on the in-memory backend: the second call returns the cached value (an async
        // method's too, through CacheResultAspect<int>) until a method with the invalidation aspect, which the program's
        // provider gives, invalidates the value's dependency; the next call recomputes it.
        [Fact]
        public void ACachedMethodReturnsItsCachedValueUntilAnInvalidatingMethodRuns()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.Backends;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.KeyBuilders;

[Serializable]
public class InvalidatesAttribute : MethodLevelAspect, IAspectProvider
{
    public IEnumerable<AspectInstance> ProvideAspects( object target )
    {
        CacheInvalidationConfiguration configuration = new CacheInvalidationConfiguration();
        configuration.AssignProfileNameByTarget( target );
        yield return new AspectInstance( target, new InvalidateCacheByMethodAspect( configuration, InvalidateCacheByMethodAspect.DependencyKind.Parameter, 0 ) );
    }
}

public class Customer { public string Name; }

public class Repository
{
    int calls;

    [CacheResult] public string GetOrders( Customer customer )
    {
        CacheController.Context.AddObjectDependency( customer );
        return customer.Name + "" #"" + ++this.calls;
    }

    [CacheResult] public async Task<int> CountAsync( string name ) { await Task.Delay( 1 ); return ++this.calls; }

    [Invalidates] public void UpdateOrders( Customer customer ) { }
}

static class Program
{
    static int Main()
    {
        CachingServices.DefaultBackend = new MemoryCachingBackend();
        CacheConfiguration.Backend = CachingServices.DefaultBackend;
        CacheConfiguration.KeyBuilder = new StringCacheKeyBuilder();
        CacheProfileConfigurationCollection.Instance.Add( new CacheProfileConfiguration { Name = CacheProfileConfiguration.DefaultName, Enabled = true } );

        Repository repository = new Repository();
        Customer ann = new Customer { Name = ""ann"" };
        Console.WriteLine( repository.GetOrders( ann ) + "" "" + repository.GetOrders( ann ) );
        repository.UpdateOrders( ann );
        Console.WriteLine( repository.GetOrders( ann ) );
        Console.WriteLine( repository.CountAsync( ""a"" ).Result + "" "" + repository.CountAsync( ""a"" ).Result );
        return 0;
    }
}", "PostSharp.Patterns.Caching", "PostSharp.Patterns.Common", "System.Collections.Immutable" );

            Assert.Equal( "ann #1 ann #1\nann #2\n3 3\n", output );
        }

        // 125's sample aspects woven and run: [Authenticated] and [Authorized] refuse a caller whose principal is not
        // authenticated, resp. not in the role, and let the others through; [RunOnThreadPool] runs its method on a pool
        // thread.
        [Fact]
        public void TheSampleAspectsCheckThePrincipalAndRunOnThePool()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Security.Principal;
using System.Threading;
using TorvoLin.Aspects;

static class Program
{
    [Authenticated] static void Open() { Console.WriteLine( ""opened"" ); }
    [Authorized( ""admin"" )] static void Administer() { Console.WriteLine( ""administered"" ); }
    [RunOnThreadPool] static void Post( ManualResetEvent done ) { Console.WriteLine( ""pool "" + Thread.CurrentThread.IsThreadPoolThread ); done.Set(); }

    static void As( string name, string role, Action action )
    {
        Thread.CurrentPrincipal = new GenericPrincipal( new GenericIdentity( name ), new[] { role } );
        try { action(); } catch ( UnauthorizedAccessException e ) { Console.WriteLine( e.Message ); }
    }

    static int Main()
    {
        As( """", ""admin"", Open );
        As( ""ann"", ""user"", Open );
        As( ""ann"", ""user"", Administer );
        As( ""bob"", ""admin"", Administer );
        ManualResetEvent done = new ManualResetEvent( false );
        Post( done );
        done.WaitOne();
        return 0;
    }
}", "TorvoLin.Aspects" );

            Assert.Equal( "You are unauthorized to use this application.\nopened\n" +
                          "You are not authorized to use this application.\nadministered\npool True\n", output );
        }

        // 069's 1.x OnMethodBoundaryAspect woven and run: its 1.x build-time hook names the method (the aspect is
        // serialized at build time); its 1.x handlers get the arguments and the tag given at entry; what they change (the
        // return value; on an exception, the flow behaviour) reaches the call.
        [Fact]
        public void ALaosMethodBoundaryAspectRunsItsHandlersAroundTheMethod()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Reflection;
using PostSharp.Laos;

[Serializable]
public class Trace : OnMethodBoundaryAspect
{
    string name;
    public override void CompileTimeInitialize( MethodBase method ) { this.name = method.DeclaringType.Name + ""."" + method.Name; }
    public override void OnEntry( MethodExecutionEventArgs e ) { e.MethodExecutionTag = ""tag""; Console.WriteLine( ""entry "" + this.name + "" "" + string.Join( "","", e.GetReadOnlyArgumentArray() ) ); }
    public override void OnSuccess( MethodExecutionEventArgs e ) { Console.WriteLine( ""success "" + e.ReturnValue + "" "" + e.MethodExecutionTag ); e.ReturnValue = (int) e.ReturnValue + 1; }
    public override void OnException( MethodExecutionEventArgs e ) { Console.WriteLine( ""exception "" + e.Exception.Message ); e.ReturnValue = -1; e.FlowBehavior = PostSharp.Aspects.FlowBehavior.Return; }
    public override void OnExit( MethodExecutionEventArgs e ) { Console.WriteLine( ""exit "" + e.MethodExecutionTag ); }
}

static class Program
{
    [Trace] static int Square( int x ) { if ( x < 0 ) throw new ArgumentException( ""negative"" ); return x * x; }

    static int Main()
    {
        Console.WriteLine( Square( 3 ) );
        Console.WriteLine( Square( -2 ) );
        return 0;
    }
}", "PostSharp.Laos" );

            Assert.Equal( "entry Program.Square 3\nsuccess 9 tag\nexit tag\n10\n" +
                          "entry Program.Square -2\nexception negative\nexit tag\n-1\n", output );
        }
    }
}
