/*
 * Builds a throwaway profile whose home and machine folders stand in for Mono's registry, and
 * starts the evaluation on it by running the licensing tool with HOME and MONO_REGISTRY_PATH
 * redirected. Each test compiles a source string into Program.exe with the SDK's csc. It then runs
 * the weaving command line under Mono on a profile, which writes out/Program.exe. WeaveAndRun goes
 * on to run that woven program. The steps must run in that order: Compile leaves the libraries in
 * the test folder, and WeaveAndRun copies them from there into out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// A fresh user profile (HOME is Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its HKEY_LOCAL_MACHINE) on which the
    /// user started the evaluation period with the licensing tool.
    /// </summary>
    public sealed class EvaluationProfile : IDisposable
    {
        /// <summary>
        /// xUnit builds the class fixture through this constructor, so the shared profile always
        /// has a started evaluation.
        /// </summary>
        public EvaluationProfile() : this( true )
        {
        }

        /// <summary>
        /// With false the folders stay empty and the licensing tool never runs, which the
        /// licence-check test relies on.
        /// </summary>
        internal EvaluationProfile( bool startEvaluation )
        {
            // Both folders exist before the tool runs, so the redirected HOME and
            // MONO_REGISTRY_PATH point at real directories.
            System.IO.Directory.CreateDirectory( this.Home );
            System.IO.Directory.CreateDirectory( this.Machine );
            if ( !startEvaluation )
                return;

            string output = WeavingTests.Run( this, Path.GetTempPath(), "mono",
                                              "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ) + "\" StartEvaluation",
                                              out int exitCode );
            // Any nonzero exit code or other first words fail the test, with the tool's output as
            // the message.
            Assert.True( exitCode == 0 && output.StartsWith( "Evaluation period ends on " ), output );
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each profile gets its own folder,
        /// fixed once per instance.
        /// </summary>
        public string Directory { get; } = Path.Combine( Path.GetTempPath(), "psprofile-" + Guid.NewGuid().ToString( "N" ) );

        public string Home => Path.Combine( this.Directory, "home" );

        public string Machine => Path.Combine( this.Directory, "machine" );

        /// <summary>
        /// The recursive delete also removes whatever the licensing tool wrote under home and
        /// machine.
        /// </summary>
        public void Dispose() => System.IO.Directory.Delete( this.Directory, true );
    }

    /// <summary>
    /// Programs compiled by Roslyn against the runtime library, woven by the command line on a profile where the
    /// evaluation is open, then run under Mono.
    /// </summary>
    public partial class WeavingTests : IClassFixture<EvaluationProfile>, IDisposable
    {
        /// <summary>
        /// As an IClassFixture this one profile is shared by every test in the class, including
        /// those in the other partial files.
        /// </summary>
        private readonly EvaluationProfile profile;
        /// <summary>
        /// xUnit makes a new instance per test, so each test weaves in a fresh folder.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "psweave-" + Guid.NewGuid().ToString( "N" ) );

        public WeavingTests( EvaluationProfile profile )
        {
            this.profile = profile;
            Directory.CreateDirectory( this.directory );
        }

        public void Dispose() => Directory.Delete( this.directory, true );

        /// <summary>
        /// A null profile leaves the environment unchanged; compiling and running the woven program
        /// use that.
        /// </summary>
        internal static string Run( EvaluationProfile profile, string directory, string fileName, string arguments, out int exitCode )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            if ( profile != null )
            {
                startInfo.EnvironmentVariables["HOME"] = profile.Home;
                startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = profile.Machine;
            }

            using ( Process process = Process.Start( startInfo ) )
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child. The result is all of stdout followed by all of
                // stderr, not interleaved.
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + errors.Result;
                // ExitCode is read only after the process has exited and both streams are drained.
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// Compiles <paramref name="source"/> into Program.exe with the C# compiler of the newest .NET SDK of the
        /// machine, against Mono's core libraries, the runtime library and the given libraries of the build folder.
        /// </summary>
        private void Compile( string source, params string[] libraries )
        {
            // Each line of --list-sdks reads "version [folder]". The last nonblank line is taken
            // as the newest, relying on the listing's order.
            string sdk = Run( null, this.directory, "dotnet", "--list-sdks", out _ ).Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Last().Trim();
            // The text after '[' with ']' trimmed is the SDK folder, and the text before the first
            // space is the version. Together they give folder/version/Roslyn/bincore/csc.dll.
            string csc = Path.Combine( sdk.Substring( sdk.IndexOf( '[' ) + 1 ).TrimEnd( ']' ), sdk.Substring( 0, sdk.IndexOf( ' ' ) ), "Roslyn", "bincore", "csc.dll" );
            // This is the folder of the assembly that defines object in the test process; the core
            // references are taken from it.
            string framework = Path.GetDirectoryName( typeof(object).Assembly.Location );

            // With -nostdlib and -noconfig, csc adds no references of its own, so these five are
            // the whole base library set.
            string references = string.Join( " ", new[] { "mscorlib", "System", "System.Core", "Facades/System.Runtime", "Facades/System.Threading.Tasks" }
                                                  .Select( r => "-r:\"" + Path.Combine( framework, r + ".dll" ) + "\"" ) );

            foreach ( string library in new[] { "PostSharp" }.Concat( libraries ) )
            {
                // Copying next to Program.cs lets the references stay relative, and it leaves the
                // files that WeaveAndRun later copies into out.
                File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, library + ".dll" ), Path.Combine( this.directory, library + ".dll" ), true );
                references += " -r:" + library + ".dll";
            }

            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), source );
            string output = Run( null, this.directory, "dotnet", "\"" + csc + "\" -nologo -noconfig -nostdlib " + references + " -out:Program.exe Program.cs",
                                 out int exitCode );
            // A compile error fails the test with the compiler's messages.
            Assert.True( exitCode == 0, output );
        }

        /// <summary>
        /// Compiles and weaves a program on <paramref name="profile"/>; gives the exit code of the command line.
        /// </summary>
        private int Weave( EvaluationProfile profile, string source, out string output, params string[] libraries )
        {
            this.Compile( source, libraries );
            // The output path is relative to the working directory, so the woven program lands in
            // directory/out, which the error tests check for absence.
            output = Run( profile, this.directory, "mono",
                          "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" ) +
                          "\" /nologo Program.exe /P:Output=out/Program.exe",
                          out int exitCode );
            // The exit code is returned rather than asserted, so the failing-build tests can
            // expect 1.
            return exitCode;
        }

        /// <summary>
        /// Compiles, weaves (on the profile with the open evaluation) and runs a program; gives what it prints.
        /// </summary>
        private string WeaveAndRun( string source, params string[] libraries )
        {
            Assert.True( this.Weave( this.profile, source, out string output, libraries ) == 0, output );

            // The out folder holds only the woven program; its libraries are put beside it so Mono
            // can load them when run from there.
            foreach ( string library in new[] { "PostSharp" }.Concat( libraries ) )
                File.Copy( Path.Combine( this.directory, library + ".dll" ), Path.Combine( this.directory, "out", library + ".dll" ), true );

            // The program runs with no profile, from out, with --debug for source lines in stack
            // traces.
            string programOutput = Run( null, Path.Combine( this.directory, "out" ), "mono", "--debug Program.exe", out int exitCode );
            Assert.True( exitCode == 0, programOutput );
            // Carriage returns are dropped so expectations written with \n match.
            return programOutput.Replace( "\r", "" );
        }

        /// <summary>
        /// This aspect source is prepended to test programs. Each advice prints one line, and
        /// OnYield/OnResume report awaits and iterator yields.
        /// </summary>
        private const string boundaryAspect = @"
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Aspects;

[Serializable]
public class Trace : OnMethodBoundaryAspect
{
    public override void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( ""entry "" + args.Method.Name + "" "" + string.Join( "","", args.Arguments ) ); }
    public override void OnSuccess( MethodExecutionArgs args ) { Console.WriteLine( ""success "" + args.ReturnValue ); }
    public override void OnException( MethodExecutionArgs args ) { Console.WriteLine( ""exception "" + args.Exception.Message ); }
    public override void OnExit( MethodExecutionArgs args ) { Console.WriteLine( ""exit "" + args.Method.Name ); }
    public override void OnYield( MethodExecutionArgs args ) { Console.WriteLine( ""yield "" + args.YieldValue ); }
    public override void OnResume( MethodExecutionArgs args ) { Console.WriteLine( ""resume"" ); }
}
";

        // A method-boundary aspect on a plain method (returning, then throwing), on an async method (its awaits are
        // yields and resumes; a generic one too; one an instance method of a struct) and on an iterator.
        [Fact]
        public void AMethodBoundaryAspectRunsItsAdvicesAroundPlainAsyncAndIteratorMethods()
        {
            string output = this.WeaveAndRun( boundaryAspect + @"
struct Meter
{
    public int Base;
    [Trace] public async Task<int> Read( int x ) { await Task.Delay( 10 ); return this.Base + x; }
}

static class Program
{
    [Trace] static int Add( int x, int y ) { return x + y; }
    [Trace] static void Fail() { throw new InvalidOperationException( ""boom"" ); }
    [Trace] static async Task<int> Twice( int x ) { await Task.Delay( 10 ); return 2 * x; }
    [Trace] static IEnumerable<int> Items() { yield return 1; yield return 2; }
    [Trace] static async Task<int> Steep( int minutes ) { await Task.Delay( 10 ); throw new InvalidOperationException( ""cold"" ); }
    [Trace] static async Task<T> Brew<T>( T leaf ) { await Task.Delay( 10 ); return leaf; }

    static int Main()
    {
        Console.WriteLine( Add( 1, 2 ) );
        try { Fail(); } catch ( InvalidOperationException ) { Console.WriteLine( ""caught"" ); }
        Console.WriteLine( Twice( 4 ).Result );
        foreach ( int item in Items() ) Console.WriteLine( ""item "" + item );
        try { Steep( 3 ).Wait(); } catch ( AggregateException e ) { Console.WriteLine( ""caught "" + e.InnerException.Message ); }
        Console.WriteLine( Brew( ""green"" ).Result );
        Console.WriteLine( new Meter { Base = 5 }.Read( 2 ).Result );
        return 0;
    }
}" );

            // An argument-less method prints "entry Fail " with a trailing space because joining
            // no arguments gives an empty string. Awaits print "yield " with no value, while Items
            // prints its yielded 1 and 2.
            Assert.Equal( "entry Add 1,2\nsuccess 3\nexit Add\n3\n" +
                          "entry Fail \nexception boom\nexit Fail\ncaught\n" +
                          "entry Twice 4\nyield \nresume\nsuccess 8\nexit Twice\n8\n" +
                          "entry Items \nyield 1\nitem 1\nresume\nyield 2\nitem 2\nresume\nsuccess \nexit Items\n" +
                          "entry Steep 3\nyield \nresume\nexception cold\nexit Steep\ncaught cold\n" +
                          "entry Brew green\nyield \nresume\nsuccess green\nexit Brew\ngreen\n" +
                          "entry Read 2\nyield \nresume\nsuccess 7\nexit Read\n7\n", output );
        }

        // The licence check: with no evaluation started, and with an evaluation started 46 days ago (it lasted 45), the
        // build stops with PS0302 and writes nothing.
        [Theory]
        [InlineData( false )]
        [InlineData( true )]
        public void WithoutARunningEvaluationTheBuildStopsAtTheLicenceCheck( bool endedEvaluation )
        {
            // This test uses its own profile, not the shared fixture, and disposes it at the end.
            // The value false means no evaluation is started.
            using ( EvaluationProfile profile = new EvaluationProfile( endedEvaluation ) )
            {
                if ( endedEvaluation )
                {
                    // Single demands exactly one values.xml under home, the file the licensing
                    // tool wrote; it throws on zero or several.
                    string values = Directory.GetFiles( profile.Home, "values.xml", SearchOption.AllDirectories ).Single();
                    System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load( values );
                    // The round-trip "o" format with the invariant culture writes the back-dated
                    // day in the form this file holds.
                    document.Root.Elements( "value" ).Single( e => (string) e.Attribute( "name" ) == "Evaluation" ).Value =
                        DateTime.Today.AddDays( -46 ).ToString( "o", System.Globalization.CultureInfo.InvariantCulture );
                    document.Save( values );
                }

                // Main carries the aspect, so weaving reaches the licence check and the command
                // line returns 1.
                Assert.Equal( 1, this.Weave( profile, boundaryAspect + "static class Program { [Trace] static int Main() { return 0; } }", out string output ) );
                Assert.Contains( "error PS0302: Trace requires a licence for Essentials, and no licence grants it.", output );
                Assert.False( File.Exists( Path.Combine( this.directory, "out", "Program.exe" ) ) );
            }
        }
    }
}
