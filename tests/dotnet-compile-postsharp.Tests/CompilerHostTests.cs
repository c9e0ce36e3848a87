/*
 * Runs the built dotnet-compile-postsharp program as a child process of `dotnet` or `mono` in
 * fresh temporary folders and checks its exit code and combined output. NewProject writes a source
 * file, a `compile.rsp` response file and a `dotnet-compile-postsharp.cfg` configuration, and the
 * tests pass `@compile.rsp` relative to that working folder. Start always strips the Windows
 * folder variables and can point the child at a separate profile, so the licensing tool and the
 * compiler can share one profile. The tests cover weaving with the managed host, rejection of the
 * native hosts, and exit code 10 for a bad configuration or bad arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace PostSharp.Compiler.Hosting.NetCoreCli.Tests
{
    public class CompilerHostTests
    {
        /// <summary>
        /// Five `..` steps lead from the test output folder
        /// (`tests/&lt;tests&gt;/bin/Debug/net8.0/`) back to the repository root; the parent
        /// folder's name (`Debug`) selects the same configuration of the program.
        /// </summary>
        private static readonly string program = Path.GetFullPath( Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "projects", "dotnet-compile-postsharp", "bin",
            new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net8.0", "dotnet-compile-postsharp.dll" ) );

        /// <summary>
        /// From the program's path, five `..` steps reach `projects`, so `Build("PostSharp",
        /// "PostSharp.dll")` resolves to `projects/PostSharp/bin/Debug/net48/PostSharp.dll`.
        /// </summary>
        private static string Build( string project, string file ) => Path.GetFullPath( Path.Combine( program, "..", "..", "..", "..", "..",
            project, "bin", new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net48", file ) );

        /// <summary>
        /// The program's path goes first, so `dotnet` runs it and the test's arguments follow it;
        /// no profile is set.
        /// </summary>
        private static (int ExitCode, string Output) Run( string directory, params string[] arguments ) =>
            Start( directory, null, "dotnet", new[] { program }.Concat( arguments ).ToArray() );

        // With a profile folder: on that fresh user profile (HOME is Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its
        // HKEY_LOCAL_MACHINE).
        private static (int ExitCode, string Output) Start( string directory, string profile, string fileName, params string[] arguments )
        {
            var startInfo = new ProcessStartInfo( fileName ) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            // As on a machine without Windows' folder variables: the client falls back to the temporary folder.
            foreach ( var variable in new[] { "PROGRAMDATA", "LOCALAPPDATA", "TEMP" } )
            {
                startInfo.Environment.Remove( variable );
            }

            if ( profile != null )
            {
                startInfo.Environment["HOME"] = Directory.CreateDirectory( Path.Combine( profile, "home" ) ).FullName;
                startInfo.Environment["MONO_REGISTRY_PATH"] = Directory.CreateDirectory( Path.Combine( profile, "machine" ) ).FullName;
            }

            foreach ( var argument in arguments )
            {
                // ArgumentList hands each argument over as it is, so paths with spaces need no
                // quoting.
                startInfo.ArgumentList.Add( argument );
            }

            using var process = Process.Start( startInfo )!;
            // Reading standard error asynchronously while standard output is read to its end keeps
            // a child that fills one pipe from stalling on the other; the error text is appended
            // after the output.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            // Both streams have ended here, and waiting for the exit makes ExitCode readable.
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static string NewDirectory()
        {
            var directory = Path.Combine( Path.GetTempPath(), "pscli-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );
            return directory;
        }

        private static string NewProject( string configuration )
        {
            var directory = NewDirectory();
            // This default program prints `hello 42`; the weaving test replaces it.
            File.WriteAllText( Path.Combine( directory, "C.cs" ), "public static class C { public static void Main() { System.Console.WriteLine( \"hello \" + 6 * 7 ); } }" );
            // The references come from the test's own .NET runtime folder.
            var references = new[] { "System.Runtime.dll", "System.Console.dll", "System.Private.CoreLib.dll" }
                .Select( r => Path.Combine( RuntimeEnvironment.GetRuntimeDirectory(), r ) );
            // The response file lists options first and the source file last; output paths are
            // absolute under the project folder.
            File.WriteAllLines( Path.Combine( directory, "compile.rsp" ),
                new[] { $"--temp-output:{directory}/obj/", $"--out:{directory}/bin/Lib.dll", "--target-framework:.NETCoreApp,Version=v8.0", "--emit-entry-point:true" }
                    .Concat( references.Select( r => "--reference:" + r ) )
                    .Append( "C.cs" ) );
            Directory.CreateDirectory( Path.Combine( directory, "bin" ) );
            // The configuration text is written beside the response file, one option per line.
            File.WriteAllText( Path.Combine( directory, "dotnet-compile-postsharp.cfg" ), configuration );
            return directory;
        }

        [Fact]
        public void TheManagedHostWeavesTheAspectOfTheCompiledProgramUnderTheEvaluation()
        {
            // A .NET Framework program with an aspect, against Mono's libraries and the runtime library; the host that the
            // build lays out beside the program; no /Host: off Windows is the managed host.
            var directory = NewProject( "/ToolDirectory:" + Path.Combine( Path.GetDirectoryName( program )!, "tools" ) + "\n" );
            // Mono is located as the first PATH entry holding a `mono` file, and its framework
            // assemblies are taken from `../lib/mono/4.5`; First throws if PATH has no such entry.
            var mono = Path.GetDirectoryName( ( Environment.GetEnvironmentVariable( "PATH" ) ?? "" ).Split( ':' ).Select( d => Path.Combine( d, "mono" ) ).First( File.Exists ) )!;
            File.WriteAllText( Path.Combine( directory, "C.cs" ),
                "[System.Serializable] public class A : PostSharp.Aspects.OnMethodBoundaryAspect { public override void OnEntry( PostSharp.Aspects.MethodExecutionArgs args ) " +
                "{ System.Console.WriteLine( \"entry \" + args.Method.Name ); } }\n" +
                "public static class C { [A] public static void Main() { System.Console.WriteLine( \"hello \" + 6 * 7 ); } }" );
            // `/nostdlib` keeps the compiler from adding its own mscorlib, so only Mono's
            // framework assemblies and PostSharp.dll are referenced.
            File.WriteAllLines( Path.Combine( directory, "compile.rsp" ),
                new[] { $"--temp-output:{directory}/obj/", $"--out:{directory}/bin/App.exe", "--target-framework:.NETFramework,Version=v4.8", "--emit-entry-point:true",
                        "--additional-argument:/nostdlib", "--reference:" + Build( "PostSharp", "PostSharp.dll" ) }
                    .Concat( new[] { "mscorlib", "System", "System.Core" }.Select( r => "--reference:" + Path.Combine( mono, "..", "lib", "mono", "4.5", r + ".dll" ) ) )
                    .Append( "C.cs" ) );

            // The user started the evaluation with the licensing tool on a fresh profile.
            var profile = Path.Combine( directory, "profile" );
            // The licensing tool runs under Mono on the same profile that the compilation then
            // uses.
            var evaluation = Start( directory, profile, "mono", Build( "PostSharp.Licensing", "PostSharp.Licensing.exe" ), "StartEvaluation" );
            Assert.True( evaluation.ExitCode == 0, evaluation.Output );

            var (exitCode, output) = Start( directory, profile, "dotnet", program, "@compile.rsp" );

            Assert.True( exitCode == 0, output );
            // The unwoven assembly kept under `obj/Before-PostSharp` shows that the weaving step
            // ran.
            Assert.True( File.Exists( Path.Combine( directory, "obj", "Before-PostSharp", "App.exe" ) ) );
            // PostSharp.dll has to sit beside App.exe so the woven program can load it at run
            // time.
            File.Copy( Build( "PostSharp", "PostSharp.dll" ), Path.Combine( directory, "bin", "PostSharp.dll" ) );
            var run = Start( directory, null, "mono", Path.Combine( directory, "bin", "App.exe" ) );
            // The aspect's OnEntry line comes before the program's own output; carriage returns
            // are removed so the comparison does not depend on line endings.
            Assert.Equal( "entry Main\nhello 42", run.Output.Trim().Replace( "\r", "" ) );

            // The per-machine folder of the client falls back to the temporary folder, not to a folder named C:\TEMP here.
            Assert.False( Directory.Exists( Path.Combine( directory, "C:\\TEMP" ) ) );
        }

        [Theory]
        [InlineData( "Native" )]
        [InlineData( "PipeServer" )]
        public void TheNativeHostsAreWindowsOnly( string host )
        {
            var directory = NewProject( "/ToolDirectory:" + Path.Combine( Path.GetDirectoryName( program )!, "tools" ) + "\n/Host:" + host + "\n" );

            var (exitCode, output) = Run( directory, "@compile.rsp" );

            // Rejecting the host yields exit code 1, unlike the configuration and argument errors
            // below, which yield 10.
            Assert.Equal( 1, exitCode );
            Assert.Contains( "error : The host " + host + " is a native Windows program; on this system use the managed host (/Host:Managed).", output );
        }

        [Fact]
        public void APropertyWithoutValueInTheConfigurationIsReportedAndExitsWithTen()
        {
            // `/P:` needs `Name=Value`; `Optimize` has no `=`.
            var directory = NewProject( "/P:Optimize\n" );

            var (exitCode, output) = Run( directory, "@compile.rsp" );

            Assert.Equal( 10, exitCode );
            Assert.Contains( "Parameter /P: in", output );
            Assert.Contains( "has invalid value \"Optimize\". Expected <Property Name>=<Property Value>.", output );
        }

        /// <summary>
        /// The first case passes no arguments at all, because the params array is left empty.
        /// </summary>
        [Theory]
        [InlineData( "Not enough arguments" )]
        [InlineData( "RSP expected as a first argument", "compile.txt" )]
        [InlineData( "RSP does not exist", "@missing.rsp" )]
        public void BadArgumentsExitWithTen( string message, params string[] arguments )
        {
            // A new empty folder, so `@missing.rsp` surely does not exist there.
            var (exitCode, output) = Run( NewDirectory(), arguments );

            Assert.Equal( 10, exitCode );
            Assert.Contains( message, output );
        }
    }
}
