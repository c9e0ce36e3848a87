using System.IO;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // An exception aspect that swallows the exception (FlowBehavior.Continue), and an interception aspect that
        // doubles the argument before Proceed and adds one to the return value after it.
        [Fact]
        public void AnExceptionAspectSwallowsAndAnInterceptionAspectChangesTheArgumentAndTheReturnValue()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;

[Serializable]
public class Swallow : OnExceptionAspect
{
    public override void OnException( MethodExecutionArgs args ) { Console.WriteLine( ""swallowed "" + args.Exception.Message ); args.FlowBehavior = FlowBehavior.Continue; }
}

[Serializable]
public class Twice : MethodInterceptionAspect
{
    public override void OnInvoke( MethodInterceptionArgs args ) { args.Arguments[0] = (int) args.Arguments[0] * 2; args.Proceed(); args.ReturnValue = (int) args.ReturnValue + 1; }
}

static class Program
{
    [Swallow] static void Fail() { throw new InvalidOperationException( ""boom"" ); }
    [Twice] static int Square( int x ) { Console.WriteLine( ""square "" + x ); return x * x; }

    static int Main() { Fail(); Console.WriteLine( ""after"" ); Console.WriteLine( Square( 3 ) ); return 0; }
}" );

            Assert.Equal( "swallowed boom\nafter\nsquare 6\n37\n", output );
        }

        // An interception aspect on a protected internal extern method, called from a class that does not derive from the
        // method's type: the call site is woven (through a hook outside the class hierarchy) and the build succeeds.
        [Fact]
        public void ACallOfAnInterceptedProtectedInternalMethodFromANonDerivedClassIsWoven()
        {
            Assert.True( this.Weave( this.profile, @"
using System;
using System.Runtime.InteropServices;
using PostSharp.Aspects;

[Serializable]
public class Answer : MethodInterceptionAspect
{
    public override void OnInvoke( MethodInterceptionArgs args ) { args.ReturnValue = 42; }
}

class Native { [Answer] [DllImport( ""none"" )] protected internal static extern int Ask(); }

static class Program { static int Main() { Console.WriteLine( Native.Ask() ); return 0; } }", out string output ) == 0, output );
        }

        // Multicasting: an assembly-level attribute on App.Services.* with a higher-priority exclusion of Hidden*, an
        // aspect provider giving aspect instances (serialized, as [Serializable] aspects are), and an aspect dependency:
        // Second, declared After First, runs its entry advice after First's, although Second is written first.
        [Fact]
        public void AssemblyMulticastExclusionProviderAndDependencyChooseAndOrderTheAspects()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;

[assembly: Trace( AttributeTargetTypes = ""App.Services.*"", AttributePriority = 1 )]
[assembly: Trace( AttributeTargetTypes = ""App.Services.Hidden*"", AttributeExclude = true, AttributePriority = 2 )]

[Serializable]
public class Trace : OnMethodBoundaryAspect
{
    public override void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( ""trace "" + args.Method.DeclaringType.Name + ""."" + args.Method.Name ); }
}

[Serializable]
public class First : OnMethodBoundaryAspect { public override void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( ""first"" ); } }

[Serializable]
[AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(First) )]
public class Second : OnMethodBoundaryAspect { public override void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( ""second"" ); } }

[Serializable]
public class ProvideTrace : TypeLevelAspect, IAspectProvider
{
    public IEnumerable<AspectInstance> ProvideAspects( object type )
    {
        foreach ( MethodInfo method in ( (Type) type ).GetMethods( BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly ) )
            yield return new AspectInstance( method, new Trace() );
    }
}

namespace App.Services
{
    public static class Svc { public static void Run() { Console.WriteLine( ""svc"" ); } }
    public static class HiddenSvc { public static void Run() { Console.WriteLine( ""hidden"" ); } }
}

[ProvideTrace] public static class Provided { public static void Go() { Console.WriteLine( ""go"" ); } }

static class Program
{
    [Second] [First] static void Both() { Console.WriteLine( ""both"" ); }

    static int Main() { App.Services.Svc.Run(); App.Services.HiddenSvc.Run(); Provided.Go(); Both(); return 0; }
}" );

            Assert.Equal( "trace Svc.Run\nsvc\nhidden\ntrace Provided.Go\ngo\nfirst\nsecond\nboth\n", output );
        }

        // The value that CompileTimeInitialize sets is in the aspect serialized at build time.
        [Fact]
        public void AValueSetAtCompileTimeIsSeenAtRunTime()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.Reflection;
using PostSharp.Aspects;

[Serializable]
public class Stamp : OnMethodBoundaryAspect
{
    private string text;
    public override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo ) { this.text = ""built for "" + method.Name; }
    public override void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( this.text ); }
}

static class Program { [Stamp] static void Go() { } static int Main() { Go(); return 0; } }" );

            Assert.Equal( "built for Go\n", output );
        }

        // An error at build time stops the build with its message, exit code 1, and nothing is written: an error of
        // CompileTimeValidate, and an aspect given as an instance by a provider that has no serializer (its class is
        // not [Serializable]; the error comes from the type initialization, a task that goes on after it).
        [Theory]
        [InlineData( @"
[Serializable]
public class OnlyStatic : OnMethodBoundaryAspect
{
    public override bool CompileTimeValidate( MethodBase method )
    {
        if ( method.IsStatic ) return true;
        Message.Write( method, SeverityType.Error, ""MY001"", ""{0} is not static"", method.Name );
        return false;
    }
}

public class C { [OnlyStatic] public void Bad() { } }", "error MY001: Bad is not static" )]
        [InlineData( @"
public class Plain : OnMethodBoundaryAspect { }

[Serializable]
public class ProvidePlain : MethodLevelAspect, IAspectProvider
{
    public IEnumerable<AspectInstance> ProvideAspects( object method ) { yield return new AspectInstance( method, new Plain() ); }
}

public class C { [ProvidePlain] public void M() { } }", "error LA0035: The aspect Plain has no serializer" )]
        public void AnErrorAtBuildTimeStopsTheBuildAndNothingIsWritten( string aspects, string error )
        {
            string source = "using System; using System.Collections.Generic; using System.Reflection; using PostSharp.Aspects; using PostSharp.Extensibility;\n" +
                            aspects + "\nstatic class Program { static int Main() { return 0; } }";

            Assert.Equal( 1, this.Weave( this.profile, source, out string output ) );
            Assert.Contains( error, output );
            Assert.False( File.Exists( Path.Combine( this.directory, "out", "Program.exe" ) ) );
        }
    }
}
