/*
 * Runs the command-line compiler host under Mono, the way its user runs it, in a temporary folder
 * that holds an input assembly and a profile of its own. Each fact writes its inputs (C# sources
 * compiled by mcs or the SDK's csc, project files, plug-ins), runs the host through Start or Run,
 * and checks the exit code, the messages, and the files written or not written. Exit code 2 marks
 * a refused command line, 1 a failed build, 0 a build that succeeded, and 13 and 14 the outcomes
 * of expected messages. The constructor builds the folder and Dispose deletes it, so no fact sees
 * another's files. The last fact takes every slot of the host's machine-wide semaphore to watch
 * the host wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PostSharp.Platform;
using PostSharp.Platform.NetFramework;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// The command-line compiler host, started under Mono as its user starts it, in a folder holding an assembly
    /// (Lib.dll), on a fresh user profile (HOME is Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its
    /// HKEY_LOCAL_MACHINE).
    /// </summary>
    public class CommandLineTests : IDisposable
    {
        // A small program for the round trip: compiled with Mono's C# compiler, read and written back by the host.
        private const string program = @"
using System;
using System.Collections.Generic;
using System.Linq;

static class Program
{
    static int Main()
    {
        List<int> squares = new List<int>();
        for ( int i = 1; i <= 5; i++ ) squares.Add( i * i );
        Console.WriteLine( ""odd squares "" + squares.Where( s => s % 2 == 1 ).Sum() );
        try { throw new InvalidOperationException( ""boom"" ); }
        catch ( InvalidOperationException e ) { Console.WriteLine( ""caught "" + e.Message ); }
        finally { Console.WriteLine( ""finally"" ); }
        return 3;
    }
}
";

        /// <summary>
        /// xUnit builds a new instance per fact, so each fact gets its own folder and its own
        /// profile.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "pshost-" + Guid.NewGuid().ToString( "N" ) );

        public CommandLineTests()
        {
            Directory.CreateDirectory( Path.Combine( this.directory, "home" ) );
            Directory.CreateDirectory( Path.Combine( this.directory, "machine" ) );
            // Lib.dll is the PostSharp.dll beside the tests, copied under another name, so it
            // still carries PostSharp's assembly name.
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.dll" ), Path.Combine( this.directory, "Lib.dll" ) );
        }

        /// <summary>
        /// The recursive delete also removes the outputs, the profile and any compiled inputs.
        /// </summary>
        public void Dispose() => Directory.Delete( this.directory, true );

        /// <summary>
        /// Returns the host process while it is still running. The caller owns it and must drain
        /// its redirected streams.
        /// </summary>
        private Process Start( string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Hosting.CommandLine.exe" ) + "\" " + arguments,
                WorkingDirectory = this.directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // With HOME and the registry path pointed inside the folder, no licence or setting of
            // the machine's real profile reaches the host.
            startInfo.EnvironmentVariables["HOME"] = Path.Combine( this.directory, "home" );
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.directory, "machine" );

            return Process.Start( startInfo );
        }

        /// <summary>
        /// Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        /// and block the host. The returned output is stdout followed by stderr.
        /// </summary>
        private int Run( string arguments, out string output )
        {
            using ( Process process = this.Start( arguments ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Works like Run for any other tool, in the same folder, but without the profile
        /// variables.
        /// </summary>
        private int RunProcess( string fileName, string arguments, out string output )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                WorkingDirectory = this.directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            using ( Process process = Process.Start( startInfo ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void WithoutArgumentsItPrintsTheUsage()
        {
            // No input at all gives exit code 2, the code for a command line that cannot be read.
            Assert.Equal( 2, this.Run( "", out string output ) );
            Assert.Contains( "Usage: PostSharp.Compiler.Hosting.CommandLine", output );
            Assert.Contains( "error: Not enough arguments.", output );
        }

        /// <summary>
        /// Each row is refused before any build starts. The text is a part of the message that the
        /// row's argument must produce.
        /// </summary>
        [Theory]
        [InlineData( "Lib.dll /P:NoValue", "Cannot parse the argument {/P:NoValue} at position {1} from command line." )]
        [InlineData( "Lib.dll /T:not-a-category", "Cannot parse the argument {/T:not-a-category}" )]
        [InlineData( "@missing.rsp", "Error loading arguments from file. File 'missing.rsp' given by command line" )]
        [InlineData( "Lib.dll Other.dll", "Invalid argument: {Other.dll}. More than one input has been specified." )]
        public void AnUnreadableCommandLineIsRefused( string arguments, string error )
        {
            Assert.Equal( 2, this.Run( arguments, out string output ) );
            Assert.Contains( error, output );
        }

        [Fact]
        public void AnAssemblyIsReadAndWrittenBackToTheOutputAndRunsLikeTheOriginal()
        {
            string source = Path.Combine( this.directory, "Program.cs" );
            File.WriteAllText( source, program );
            // The compiled program is the host's input. The compiler's messages are not checked.
            Assert.Equal( 0, RunProcess( "mcs", "-debug- -out:Program.exe Program.cs", out string compilerOutput ) );

            // The output path is relative to the working directory, so it lands in out under the
            // test folder.
            Assert.True( this.Run( "Program.exe /P:Output=out/Program.exe", out string output ) == 0, output );
            Assert.Contains( "complete -- 0 errors, 0 warnings", output );

            // The program sums the odd squares of 1 to 5, 1 + 9 + 25 = 35, prints the caught
            // exception and the finally block, and exits with 3. The written copy must print the
            // same text and return the same code.
            Assert.Equal( 3, RunProcess( "mono", "Program.exe", out string expected ) );
            Assert.Equal( 3, RunProcess( "mono", "out/Program.exe", out string actual ) );
            Assert.Equal( expected, actual );
        }

        // A program with an aspect: AutoDetect brings in the aspect weaver (the runtime's IAspect requires it), which finds
        // the aspect (on a method, multicast from the assembly, on an event, on a property, on a type alone, a composition
        // aspect, a managed resource given by an aspect provider), prepares it with its weaver (method-execution aspects ask
        // for Essentials, the others for Framework) and stops at the licence check, as the fresh profile holds no licence:
        // nothing is written.
        [Theory]
        [InlineData( "OnMethodBoundaryAspect", "", "[A] static int Square( int x ) { return x * x; }", "Essentials" )]
        [InlineData( "OnMethodBoundaryAspect", "[assembly: A( AttributeTargetTypes = \"Program\", AttributeTargetMembers = \"Sq*\" )]", "static int Square( int x ) { return x * x; }", "Essentials" )]
        [InlineData( "EventInterceptionAspect", "", "[A] static event System.EventHandler Changed;", "Framework" )]
        [InlineData( "LocationInterceptionAspect", "", "[A] static int Value { get; set; }", "Framework" )]
        [InlineData( "InstanceLevelAspect", "[A] class Alone { }", "", "Framework" )]
        [InlineData( "CompositionAspect", "[A] class Composed { }", "", "Framework",
                     "public override object CreateImplementationObject( PostSharp.Aspects.AdviceArgs args ) { return null; } " +
                     "protected override System.Type[] GetPublicInterfaces( System.Type type ) { return new[] { typeof(System.IDisposable) }; }" )]
        [InlineData( "AssemblyLevelAspect, PostSharp.Aspects.IAspectProvider", "[assembly: A]", "", "Framework",
                     "public System.Collections.Generic.IEnumerable<PostSharp.Aspects.AspectInstance> ProvideAspects( object target ) { " +
                     "yield return new PostSharp.Aspects.AspectInstance( target, new PostSharp.Aspects.ManagedResourceIntroductionAspect( \"Files\", new byte[] { 1 } ) ); }",
                     "PostSharp.Aspects.ManagedResourceIntroductionAspect" )]
        public void AnAspectIsFoundAndWovenUpToTheLicenceCheck( string aspectBase, string assemblyAttribute, string target, string package,
                                                                 string members = "", string aspectName = "A" )
        {
            // PostSharp.dll must sit beside the source under its own name, for mcs's -r and for
            // loading the compiled program.
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.dll" ), Path.Combine( this.directory, "PostSharp.dll" ) );
            // For the provider row, the base is written as PostSharp.Aspects.AssemblyLevelAspect,
            // PostSharp.Aspects.IAspectProvider, giving a base class and an interface. The
            // type-level rows pass their class in the assembly-attribute slot, so it comes before
            // A.
            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ),
                               assemblyAttribute + "\n[System.Serializable] public class A : PostSharp.Aspects." + aspectBase + " { " + members + " }\n" +
                               "static class Program {\n " + target + "\n static int Main() { return 0; } }\n" );
            Assert.Equal( 0, RunProcess( "mcs", "-debug- -r:PostSharp.dll -out:Program.exe Program.cs", out string compilerOutput ) );

            // Exit code 1 is a failed build. The compiler's output is added to the failure
            // message.
            Assert.True( this.Run( "/nologo Program.exe /P:Output=out/Program.exe", out string output ) == 1, output + compilerOutput );
            // aspectName defaults to A. The provider row names the aspect it introduces.
            Assert.Contains( "error PS0302: " + aspectName + " requires a licence for " + package, output );
            Assert.False( File.Exists( Path.Combine( this.directory, "out", "Program.exe" ) ) );
        }

        // A program using the aspects of a library: the aspects' build-time code (CompileTimeValidate, CompileTimeInitialize,
        // IAspectProvider, which asks the weaver's reflection services) runs, and the weave stops at the licence check.
        [Theory]
        [InlineData( "PostSharp.Patterns.Threading",
                     "[PostSharp.Patterns.Threading.ReaderWriterSynchronized] public class Counter { int n;\n" +
                     " [PostSharp.Patterns.Threading.Reader] public int Get() { return n; } [PostSharp.Patterns.Threading.Writer] public void Inc() { n++; } }\n" +
                     "[PostSharp.Patterns.Threading.ThreadAffine] public class Affine { public int N; }\n" +
                     "[PostSharp.Patterns.Threading.Immutable] public class Point { public readonly int X; public Point( int x ) { X = x; } }",
                     "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute requires a licence for Framework",
                     "PostSharp.Patterns.Threading.ImmutableAttribute requires a licence for Framework" )]
        [InlineData( "PostSharp.Patterns.Model",
                     "[PostSharp.Patterns.Model.Aggregatable] public class Folder { [PostSharp.Patterns.Model.Child] public Document Document { get; set; } }\n" +
                     "public class Document { public string Title { get; set; } }\n" +
                     "[PostSharp.Patterns.Model.Disposable] public class Owner { [PostSharp.Patterns.Model.Child] public Owner Inner { get; set; } }",
                     "PostSharp.Patterns.Model.AggregatableAttribute requires a licence for Framework",
                     "PostSharp.Patterns.Model.DisposableAttribute requires a licence for Framework" )]
        public void TheAspectsOfALibraryAreWovenUpToTheLicenceCheck( string library, string source, params string[] errors )
        {
            // Copies the library, its dependencies and PostSharp.dll from the test folder, leaving
            // out the host's own assemblies and xunit's. A file already in the folder is not
            // overwritten.
            foreach ( string file in Directory.GetFiles( AppDomain.CurrentDomain.BaseDirectory, "*.dll" ) )
            {
                string name = Path.GetFileName( file );
                if ( !name.StartsWith( "PostSharp.Compiler" ) && !name.StartsWith( "xunit" ) && !File.Exists( Path.Combine( this.directory, name ) ) )
                    File.Copy( file, Path.Combine( this.directory, name ) );
            }

            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), source + "\nstatic class Program { static int Main() { return 0; } }\n" );
            // The library is referenced by name plus .dll, beside PostSharp's Common and Model
            // assemblies and WindowsBase.
            Assert.True( RunProcess( "mcs", "-debug- -r:PostSharp.dll -r:PostSharp.Patterns.Common.dll -r:PostSharp.Patterns.Model.dll -r:WindowsBase -r:" + library +
                                            ".dll -out:Program.exe Program.cs", out string compilerOutput ) == 0, compilerOutput );

            Assert.True( this.Run( "/nologo Program.exe /P:Output=out/Program.exe", out string output ) == 1, output );
            // Every expected error must appear, in any order.
            foreach ( string error in errors )
                Assert.Contains( "error PS0302: " + error, output );
            Assert.False( File.Exists( Path.Combine( this.directory, "out", "Program.exe" ) ) );
        }

        [Fact]
        public void AnAssemblyWithoutOutputGoesThroughLicenceCheckAndCommandLineToTheCompileTaskWhichAsksForIt()
        {
            // No output path is given, so the build fails with exit code 1 after the licence
            // warning.
            Assert.Equal( 1, this.Run( "Lib.dll /L:garbage", out string output ) );

            // The licence manager read the licence string, which has the shape of no key.
            Assert.Contains( "warning PS0301", output );

            // The code model read the module; the compile task has no file to write it to.
            Assert.Contains( "error PSH101: The expression {$Output} is empty, but a value is required.", output );
            // The summary counts the one error and the one warning above.
            Assert.Contains( "complete -- 1 errors, 1 warnings", output );
        }

        [Fact]
        public void AFileThatIsNoAssemblyStopsAtLoading()
        {
            // The text file has a .dll name but no module in it.
            File.WriteAllText( Path.Combine( this.directory, "Bad.dll" ), "not an assembly" );

            Assert.Equal( 1, this.Run( "/nologo Bad.dll", out string output ) );
            string input = Path.Combine( this.directory, "Bad.dll" );
            // The full path of the input appears three times: as the message's location, in the
            // assembly's name, and in the loader's message.
            Assert.Contains( input + ": error PSH001: The assembly " + input + " cannot be loaded: The file '" + input + "' is not a .NET module", output );
        }

        /// <summary>
        /// Each row is a project file that the host rejects with exit code 1 and the given code.
        /// </summary>
        [Theory]
        [InlineData( "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Property Name='Input' Value='{$Folder}/Lib.dll'/></Project>", 1, "error PSH101" )]
        [InlineData( "<Project><Property Name='Input' Value='Lib.dll'/></Project>", 1, "error PSH003" )]
        [InlineData( "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Property/></Project>", 1, "error PSH004" )]
        [InlineData( "<Project", 1, "error PSH005" )]
        public void TheProjectFileGivesProperties( string projectFile, int exitCode, string message )
        {
            File.WriteAllText( Path.Combine( this.directory, "Lib.psproj" ), projectFile );

            // The Folder property is quoted whole, so a folder path with spaces stays one
            // argument.
            Assert.Equal( exitCode, this.Run( "/nologo Lib.psproj \"/P:Folder=" + this.directory + "\"", out string output ) );
            Assert.Contains( message, output );
        }

        // A project file layered over the default project: a property that a task's attribute reads, and a task type
        // whose class is in a plug-in assembly beside it; the task runs, then the default project's compile task.
        [Fact]
        public void AProjectFileAddsAPropertyAndATaskTypeThatTheProjectRuns()
        {
            File.WriteAllText( Path.Combine( this.directory, "Program.cs" ), program );
            Assert.Equal( 0, RunProcess( "mcs", "-debug- -out:Program.exe Program.cs", out _ ) );
            File.WriteAllText( Path.Combine( this.directory, "NoteTask.cs" ),
                               "public class NoteTask : PostSharp.Sdk.Extensibility.Task { public string Text { get; set; } " +
                               "public override bool Execute() { System.IO.File.WriteAllText( \"note.txt\", Text + \" \" + Project.Module.Name ); return true; } }" );
            string engine = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Compiler.Engine.dll" );
            // The task is compiled against the engine and Lib.dll, the copy of PostSharp.dll.
            Assert.Equal( 0, RunProcess( "mcs", "-t:library -r:\"" + engine + "\" -r:Lib.dll -out:NoteTask.dll NoteTask.cs", out string compilerOutput ) );
            // NoteText is built from {$Output}. The task type Note maps to the class NoteTask in
            // the assembly NoteTask and runs in the Analyze phase, and the Tasks element runs it
            // once with Text set from NoteText.
            File.WriteAllText( Path.Combine( this.directory, "Program.psproj" ),
                               "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Property Name='NoteText' Value='built {$Output}'/>" +
                               "<TaskType Name='Note' Implementation='NoteTask, NoteTask' Phase='Analyze'/><Tasks><Note Text='{$NoteText}'/></Tasks></Project>" );

            Assert.True( this.Run( "/nologo Program.exe Program.psproj /P:Output=out/Program.exe", out string output ) == 0, output + compilerOutput );
            // With Output = out/Program.exe, Text is "built out/Program.exe", and the task appends
            // a space and the module name Program.exe.
            Assert.Equal( "built out/Program.exe Program.exe", File.ReadAllText( Path.Combine( this.directory, "note.txt" ) ) );
            // The compile task after the Note task still wrote a program that exits with 3.
            Assert.Equal( 3, RunProcess( "mono", "out/Program.exe", out _ ) );
        }

        [Theory]
        [InlineData( "Lib.dll Lib.psproj", "Lib.psproj(1,2): error PSH008: The task type Unknown is not defined by any configuration or plug-in." )]
        [InlineData( "Lib.dll /A:Nowhere", "error PSH010: The plug-in Nowhere cannot be found in the plug-in directories and the search path." )]
        public void AnUnknownTaskTypeOrAddInStopsTheBuild( string arguments, string error )
        {
            // The project runs a task named Unknown. The second row writes the same file but does
            // not pass it to the host.
            File.WriteAllText( Path.Combine( this.directory, "Lib.psproj" ), "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Tasks><Unknown/></Tasks></Project>" );

            // Both rows give an output path, so the only error left is the one under test.
            Assert.Equal( 1, this.Run( "/nologo " + arguments + " /P:Output=out/Lib.dll", out string output ) );
            Assert.Contains( error, output );
        }

        // A program compiled by Roslyn with a portable PDB is written with a portable PDB: under mono --debug, the stack
        // trace of an exception names the same files and lines as the original's.
        [Fact]
        public void AProgramWithAPortablePdbIsWrittenWithItsPdb()
        {
            File.WriteAllText( Path.Combine( this.directory, "Trace.cs" ),
                               "static class Program {\n static void Fail( int depth ) {\n  if ( depth == 0 )\n   throw new System.InvalidOperationException();\n" +
                               "  Fail( depth - 1 );\n }\n static int Main() {\n  try { Fail( 2 ); }\n  catch ( System.Exception e ) { System.Console.WriteLine( e.StackTrace ); }\n" +
                               "  return 4;\n }\n}\n" );

            // The C# compiler of the newest .NET SDK of the machine, against Mono's core library.
            Assert.Equal( 0, RunProcess( "dotnet", "--list-sdks", out string sdks ) );
            // Takes the last line of the SDK list. A line of the form "V [D]" gives the compiler
            // path D/V/Roslyn/bincore/csc.dll.
            string sdk = sdks.Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Last().Trim();
            string csc = Path.Combine( sdk.Substring( sdk.IndexOf( '[' ) + 1 ).TrimEnd( ']' ), sdk.Substring( 0, sdk.IndexOf( ' ' ) ), "Roslyn", "bincore", "csc.dll" );
            // -nostdlib with a single -r compiles against the core library that the test process
            // itself runs on, and -debug:portable writes the portable PDB.
            Assert.True( RunProcess( "dotnet", "\"" + csc + "\" -nologo -noconfig -nostdlib -r:\"" + typeof(object).Assembly.Location + "\" -debug:portable -out:Trace.exe Trace.cs",
                                     out string compilerOutput ) == 0, compilerOutput );

            Assert.True( this.Run( "/nologo Trace.exe /P:Output=out/Trace.exe", out string output ) == 0, output );
            Assert.True( File.Exists( Path.Combine( this.directory, "out", "Trace.pdb" ) ) );

            Assert.Equal( 4, RunProcess( "mono", "--debug Trace.exe", out string expected ) );
            Assert.Equal( 4, RunProcess( "mono", "--debug out/Trace.exe", out string actual ) );
            // Mono's trace names the source file, with a line after the colon. Equality then
            // requires the written program to name the same file and lines.
            Assert.Contains( Path.Combine( this.directory, "Trace.cs" ) + ":", expected );
            Assert.Equal( expected, actual );
        }

        [Fact]
        public void WithWriteWeavingSymbolsTheSymbolFileIsWritten()
        {
            // Lib.dll is rewritten with WriteWeavingSymbols on, and the symbols go to
            // out/Lib.pssym.
            Assert.True( this.Run( "/nologo Lib.dll /P:Output=out/Lib.dll /P:WriteWeavingSymbols=true /P:SymbolFile=out/Lib.pssym", out string output ) == 0, output );

            System.Xml.Linq.XElement symbols = System.Xml.Linq.XDocument.Load( Path.Combine( this.directory, "out", "Lib.pssym" ) ).Root;
            Assert.Equal( "WeavingSymbols", symbols.Name.LocalName );
            // The input is a copy of PostSharp.dll, so the assembly named in the symbols is
            // PostSharp.
            Assert.StartsWith( "PostSharp, Version=", (string) symbols.Attribute( "Assembly" ) );
        }

        [Fact]
        public void AMissingProjectFileStopsTheBuild()
        {
            // /X names a project file that is not in the folder.
            Assert.Equal( 1, this.Run( "/nologo Lib.dll /X:Missing.psproj", out string output ) );
            Assert.Contains( "error: Project file does not exist: \"Missing.psproj\".", output );
        }

        /// <summary>
        /// None of the rows gives an output, so the build reports PSH101. Expecting PSH101 turns
        /// that into exit code 0, expecting PS9999 gives 14, and /u alone gives 13.
        /// </summary>
        [Theory]
        [InlineData( "/u /E:PSH101", 0, "[Expected Error] The expression {$Output} is empty" )]
        [InlineData( "/u /E:PS9999", 14, "Message PS9999 was expected but not received." )]
        [InlineData( "/u", 13, "error PSH101" )]
        public void ExpectedMessagesDecideTheExitCode( string arguments, int exitCode, string text )
        {
            Assert.Equal( exitCode, this.Run( "/nologo Lib.dll " + arguments, out string output ) );
            Assert.Contains( text, output );
        }

        [Fact]
        public void WhenEveryCoreIsBusyTheBuildWaitsForTheSemaphore()
        {
            // The platform services are initialized so that the locator can hand out the semaphore
            // provider.
            NetFrameworkDefaultPlatformServices.Initialize();
            int slots = Environment.ProcessorCount;

            // Opens the machine-wide semaphore named PostSharp with one slot per processor. The
            // host's wait, checked below, shows that this is the same semaphore.
            using ( ISystemSemaphore semaphore = SystemServiceLocator.GetService<ISystemSemaphoreProvider>().Get( slots, slots, "PostSharp", out _ ) )
            {
                // The slots are machine-wide: the ones taken are given back whatever the outcome.
                int taken = 0;
                try
                {
                    // Each slot is taken within 60 seconds, or the fact fails. The taken count
                    // records how many slots the finally block must give back.
                    for ( ; taken < slots; taken++ )
                        Assert.True( semaphore.WaitOne( 60000 ) );

                    using ( Process process = this.Start( "/nologo Lib.dll" ) )
                    {
                        var errors = process.StandardError.ReadToEndAsync();
                        string firstLine = process.StandardOutput.ReadLine();
                        // With no slot free, the host's first line of stdout is the waiting
                        // message, and the host has not exited yet.
                        Assert.Equal( "All CPU cores are busy. Waiting for a CPU core to be available.", firstLine );
                        Assert.False( process.HasExited );

                        semaphore.Release();
                        // One slot is given back here, so the count drops and the finally block
                        // does not release this slot a second time.
                        taken--;
                        string rest = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();

                        Assert.Contains( "waited", rest );
                        // Once the host has its slot, it builds Lib.dll without an output path and
                        // fails with PSH101.
                        Assert.Contains( "error PSH101", errors.Result );
                        Assert.Equal( 1, process.ExitCode );
                    }
                }
                finally
                {
                    // Releases every slot still held, whether the fact passed or failed, so later
                    // builds on the machine are not left waiting.
                    for ( ; taken > 0; taken-- )
                        semaphore.Release();
                }
            }
        }
    }
}
