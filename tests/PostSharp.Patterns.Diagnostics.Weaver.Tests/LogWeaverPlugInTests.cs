using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PostSharp.Patterns.Diagnostics.Weaver.Tests
{
    /// <summary>
    /// The command-line host, under Mono, on programs using the logging library's attributes: the engine finds the
    /// plug-in that their <c>[RequirePostSharp]</c> names in the plug-in directory and creates the task of the part named.
    /// </summary>
    public class LogWeaverPlugInTests : IDisposable
    {
        private const string taskProgram = @"
using System;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics;

[assembly: TaskInstrumentationPolicy]

static class Program
{
    static int Main()
    {
        Task task = Task.Delay( 1 );
        task.Wait();
        Console.WriteLine( ""started by "" + TaskInstrumentationHelper.GetMethodOfTask( task )?.Name );
        return 0;
    }
}
";

        // The attribute ({0}) on a class logs its methods through the console backend.
        private const string logProgram = @"
using System;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Console;

[{0}]
class Calculator
{{
    public int Add( int a, int b ) {{ return a + b; }}
    public static void Fail( string what ) {{ throw new InvalidOperationException( what ); }}
}}

static class Program
{{
    static int Main()
    {{
        LoggingServices.DefaultBackend = new ConsoleLoggingBackend();
        Console.WriteLine( new Calculator().Add( 2, 3 ) );
        try {{ Calculator.Fail( ""boom"" ); }} catch ( InvalidOperationException ) {{ Console.WriteLine( ""caught"" ); }}
        return 0;
    }}
}}
";

        // [Log] on a class with async methods (one always throws after its await), an iterator and a plain method.
        private const string stateMachineProgram = @"
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.Console;

[Log]
class Teapot
{
    public async Task<int> Steep( int minutes ) { await Task.Delay( 10 ); return minutes * 2; }
    public async Task<int> Stew( int minutes ) { await Task.Delay( 10 ); throw new InvalidOperationException( ""cold"" ); }
    public IEnumerable<int> Pour( int cups ) { for ( int i = 0; i < cups; i++ ) yield return i; }
    public int Add( int a, int b ) { return a + b; }
}

static class Program
{
    static int Main()
    {
        LoggingServices.DefaultBackend = new ConsoleLoggingBackend();
        Teapot teapot = new Teapot();
        Console.WriteLine( teapot.Steep( 3 ).Result );
        try { teapot.Stew( 9 ).Wait(); } catch ( AggregateException ) { Console.WriteLine( ""caught"" ); }
        foreach ( int cup in teapot.Pour( 1 ) ) Console.WriteLine( cup );
        Console.WriteLine( teapot.Add( 2, 3 ) );
        return 0;
    }
}
";

        // A project file adding the threading instrumentation, whose task type the plug-in file does not declare.
        private const string threadingProject =
            "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'>" +
            "<TaskType Name='ThreadingInstrumentation' Implementation='PostSharp.Patterns.Diagnostics.Weaver.ThreadingInstrumentationTask, PostSharp.Patterns.Diagnostics.Weaver' Phase='Transform'/>" +
            "<Tasks><ThreadingInstrumentation/></Tasks></Project>";

        private static readonly string[] references = { "PostSharp.dll", "PostSharp.Patterns.Common.dll", "PostSharp.Patterns.Diagnostics.dll" };

        private readonly string directory = Path.Combine( Path.GetTempPath(), "pslog-" + Guid.NewGuid().ToString( "N" ) );

        public LogWeaverPlugInTests()
        {
            Directory.CreateDirectory( Path.Combine( this.directory, "home" ) );
            Directory.CreateDirectory( Path.Combine( this.directory, "machine" ) );

            foreach ( string reference in references )
                File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, reference ), Path.Combine( this.directory, reference ) );
        }

        public void Dispose() => Directory.Delete( this.directory, true );

        private int Run( string fileName, string arguments, out string output )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = this.directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["HOME"] = Path.Combine( this.directory, "home" );
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.directory, "machine" );

            using ( Process process = Process.Start( startInfo ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private int Compile( string source, out string output )
        {
            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), source );
            return this.Run( "mcs", "-debug- -out:Program.exe -r:" + string.Join( " -r:", references ) + " Program.cs", out output );
        }

        // As the weaving tests compile, with Roslyn: the state machines that mcs writes are not recognized as such.
        private int CompileWithRoslyn( string source, out string output )
        {
            this.Run( "dotnet", "--list-sdks", out string sdks );
            string sdk = sdks.Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Last().Trim();
            string csc = Path.Combine( sdk.Substring( sdk.IndexOf( '[' ) + 1 ).TrimEnd( ']' ), sdk.Substring( 0, sdk.IndexOf( ' ' ) ), "Roslyn", "bincore", "csc.dll" );
            string framework = Path.GetDirectoryName( typeof(object).Assembly.Location );
            string frameworkReferences = string.Join( " ", new[] { "mscorlib", "System", "System.Core", "Facades/System.Runtime", "Facades/System.Threading.Tasks" }
                                                              .Select( r => "-r:\"" + Path.Combine( framework, r + ".dll" ) + "\"" ) );

            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), source );
            return this.Run( "dotnet", "\"" + csc + "\" -nologo -noconfig -nostdlib " + frameworkReferences + " -out:Program.exe -r:" + string.Join( " -r:", references ) + " Program.cs",
                             out output );
        }

        private int Weave( bool withPlugInDirectory, out string output, string projectFile = "" )
        {
            string host = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" );
            string arguments = "\"" + host + "\" /nologo Program.exe " + projectFile + " /P:Output=out/Program.exe";
            if ( withPlugInDirectory )
                arguments += " \"/P:PlugInDirectory=" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd( '/' ) + "\"";

            return this.Run( "mono", arguments, out output );
        }

        // [TaskInstrumentationPolicy] on the assembly names the plug-in and its task TaskInstrumentation: the task makes
        // each task returned by a call to another assembly known to TaskInstrumentationHelper with the method called.
        [Fact]
        public void TheTaskInstrumentationPolicyWeavesTheCallsReturningTasks()
        {
            Assert.True( this.Compile( taskProgram, out string compilerOutput ) == 0, compilerOutput );

            Assert.Equal( 1, this.Weave( false, out string output ) );
            Assert.Contains( "error PSH010: The plug-in PostSharp.Patterns.Diagnostics.Weaver cannot be found", output );

            Assert.True( this.Weave( true, out output ) == 0, output );
            foreach ( string reference in references )
                File.Copy( Path.Combine( this.directory, reference ), Path.Combine( this.directory, "out", reference ) );
            Assert.Equal( 0, this.Run( "mono", "out/Program.exe", out output ) );
            Assert.Equal( "started by Delay", output.Trim() );
        }

        // The threading instrumentation (its task type declared by a project file) keeps each call returning a task and
        // hands the task it returns, with the method called, to the registry. (The registry's RegisterMethod takes a
        // caller too, so the woven program is read, not run.)
        [Fact]
        public void ThreadingInstrumentationKeepsTheCallsReturningTasks()
        {
            Assert.True( this.Compile( taskProgram.Replace( "[assembly: TaskInstrumentationPolicy]", "" ), out string output ) == 0, output );
            File.WriteAllText( Path.Combine( this.directory, "Threading.psproj" ), threadingProject );

            Assert.True( this.Weave( true, out output, "Threading.psproj" ) == 0, output );
            this.Run( "monodis", "out/Program.exe", out output );
            string[] il = output.Split( '\n' );
            int call = Array.FindIndex( il, l => l.Contains( "call class [mscorlib]System.Threading.Tasks.Task class [mscorlib]System.Threading.Tasks.Task::Delay(int32)" ) );
            Assert.True( call >= 0, output );
            Assert.EndsWith( "dup", il[call + 1].Trim() );
        }

        // A program built against a framework without the task library (the 2.0 one given as its reference): the task
        // instrumentation, and the threading instrumentation, leave it as it is.
        [Fact]
        public void TaskInstrumentationSkipsAModuleWhoseFrameworkHasNoTasks()
        {
            string framework = Path.Combine( Path.GetDirectoryName( Path.GetDirectoryName( typeof(object).Assembly.Location ) ), "2.0-api", "mscorlib.dll" );
            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ),
                               "using PostSharp.Patterns.Diagnostics;\n[assembly: TaskInstrumentationPolicy]\nstatic class Program { static int Main() { return 0; } }" );
            Assert.True( this.Run( "mcs", "-debug- -nostdlib -r:\"" + framework + "\" -out:Program.exe -r:PostSharp.Patterns.Diagnostics.dll Program.cs", out string output ) == 0, output );
            File.WriteAllText( Path.Combine( this.directory, "Threading.psproj" ), threadingProject );

            Assert.True( this.Weave( true, out output, "\"/P:ResolvedReferences=" + framework + "\"" ) == 0, output );
            Assert.True( this.Weave( true, out output, "Threading.psproj \"/P:ResolvedReferences=" + framework + "\"" ) == 0, output );
        }

        // [Log] names the plug-in and its part PostSharp.Patterns.Diagnostics through ILogAspect: the plug-in is found
        // and its aspect-weaver plug-in task created; on a profile without an open evaluation the weave stops at the
        // licence check.
        [Fact]
        public void WithoutEvaluationLogStopsAtTheLicenceCheck()
        {
            Assert.True( this.Compile( string.Format( logProgram, "Log" ), out string compilerOutput ) == 0, compilerOutput );

            this.Weave( false, out string output );
            Assert.Contains( "error PSH010: The plug-in PostSharp.Patterns.Diagnostics.Weaver cannot be found", output );

            Assert.Equal( 1, this.Weave( true, out output ) );
            Assert.DoesNotContain( "PSH0", output );
            Assert.Contains( "error PS0302: PostSharp.Patterns.Diagnostics.LogAttribute requires a licence", output );
        }

        // With the evaluation started by the licensing tool, [Log] logs the entry and success of each method with its
        // parameters and return value, and the exception; [LogException] (the profile Exceptions) only the exception.
        [Theory]
        [InlineData( "Log", "Debug   | Trace  | Calculator..ctor() | Starting.\n" +
                            "Debug   | Trace  | Calculator..ctor() | Succeeded.\n" +
                            "Debug   | Trace  | Calculator.Add(a = 2, b = 3) | Starting.\n" +
                            "Debug   | Trace  | Calculator.Add(a = 2, b = 3) | Succeeded: returnValue = 5.\n" +
                            "5\n" +
                            "Debug   | Trace  | Calculator.Fail(what = \"boom\") | Starting.\n" )]
        [InlineData( "LogException", "5\n" )]
        public void LoggingAspectsAreWovenAndLogThroughTheConsoleBackend( string attribute, string expectedRecords )
        {
            Assert.Equal( 0, this.Run( "mono", "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ) + "\" StartEvaluation", out string output ) );
            Assert.True( this.Compile( string.Format( logProgram, attribute ), out output ) == 0, output );

            Assert.True( this.Weave( true, out output ) == 0, output );
            foreach ( string reference in references )
                File.Copy( Path.Combine( this.directory, reference ), Path.Combine( this.directory, "out", reference ) );

            Assert.Equal( 0, this.Run( "mono", "out/Program.exe", out output ) );
            string[] lines = output.Replace( "\r", "" ).Split( '\n' ).Where( l => l.Length > 0 && !l.StartsWith( "    at " ) ).ToArray();
            Assert.Equal( expectedRecords +
                          "Warning | Trace  | Calculator.Fail(what = \"boom\") | Failed: exception = {System.InvalidOperationException}.\n" +
                          "  System.InvalidOperationException: boom\n" +
                          "caught", string.Join( "\n", lines ) );
        }

        // A profile with an execution-time threshold: a method that runs longer is logged as overtime, with its
        // execution time.
        [Fact]
        public void AMethodRunningLongerThanTheThresholdIsLoggedWithItsExecutionTime()
        {
            Assert.Equal( 0, this.Run( "mono", "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ) + "\" StartEvaluation", out string output ) );
            Assert.True( this.Compile( string.Format( logProgram, "Log" ).Replace( "return a + b;", "System.Threading.Thread.Sleep( 50 ); return a + b;" ), out output ) == 0, output );
            File.WriteAllText( Path.Combine( this.directory, "Program.psproj" ),
                               "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Logging xmlns='clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics'>" +
                               "<Logging.Profiles><LoggingProfile Name='Default' ExecutionTimeThreshold='10'/></Logging.Profiles></Logging></Project>" );

            Assert.True( this.Weave( true, out output, "Program.psproj" ) == 0, output );
            foreach ( string reference in references )
                File.Copy( Path.Combine( this.directory, reference ), Path.Combine( this.directory, "out", reference ) );

            Assert.Equal( 0, this.Run( "mono", "out/Program.exe", out output ) );
            Assert.Contains( "Calculator.Add(a = 2, b = 3) | Overtime: returnValue = 5, executionTime = ", output );
        }

        // An async method logs its entry with the parameters, its await and resumption, its success with the return value,
        // or (one whose end cannot be reached) the exception thrown after the await as a failure; the iterator its entry
        // (as its first MoveNext), each yield and its end; the plain method as any method (the records of the constructor
        // skipped).
        [Fact]
        public void LogOnAClassWithAnAsyncMethodAndAnIteratorLogsTheirEntryAndEnd()
        {
            Assert.Equal( 0, this.Run( "mono", "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ) + "\" StartEvaluation", out string output ) );
            Assert.True( this.CompileWithRoslyn( stateMachineProgram, out output ) == 0, output );

            Assert.True( this.Weave( true, out output ) == 0, output );
            foreach ( string reference in references )
                File.Copy( Path.Combine( this.directory, reference ), Path.Combine( this.directory, "out", reference ) );

            Assert.Equal( 0, this.Run( "mono", "out/Program.exe", out output ) );
            string[] lines = output.Replace( "\r", "" ).Split( '\n' ).Where( l => l.Length > 0 && !l.StartsWith( "    at " ) ).Skip( 2 ).ToArray();
            Assert.Equal( "Debug   | Trace  | Teapot.Steep(minutes = 3) | Starting.\n" +
                          "Debug   | Trace  | Teapot.Steep(minutes = 3) | Awaiting: asyncCallId = AsyncCall-1.\n" +
                          "Debug   | Trace  | Teapot.Steep(minutes = 3) | Resuming: asyncCallId = AsyncCall-1.\n" +
                          "Debug   | Trace  | Teapot.Steep(minutes = 3) | Succeeded: returnValue = 6.\n" +
                          "6\n" +
                          "Debug   | Trace  | Teapot.Stew(minutes = 9) | Starting.\n" +
                          "Debug   | Trace  | Teapot.Stew(minutes = 9) | Awaiting: asyncCallId = AsyncCall-2.\n" +
                          "Debug   | Trace  | Teapot.Stew(minutes = 9) | Resuming: asyncCallId = AsyncCall-2.\n" +
                          "Warning | Trace  | Teapot.Stew(minutes = 9) | Failed: exception = {System.InvalidOperationException}.\n" +
                          "  System.InvalidOperationException: cold\n" +
                          "caught\n" +
                          "Debug   | Trace  | Teapot.Pour(cups = 1) | Enumerating.\n" +
                          "Debug   | Trace  | Teapot.Pour(cups = 1) | Yielded.\n" +
                          "0\n" +
                          "Debug   | Trace  | Teapot.Pour(cups = 1) | Enumerating.\n" +
                          "Debug   | Trace  | Teapot.Pour(cups = 1) | Succeeded.\n" +
                          "Debug   | Trace  | Teapot.Add(a = 2, b = 3) | Starting.\n" +
                          "Debug   | Trace  | Teapot.Add(a = 2, b = 3) | Succeeded: returnValue = 5.\n" +
                          "5", string.Join( "\n", lines ) );
        }
    }
}
