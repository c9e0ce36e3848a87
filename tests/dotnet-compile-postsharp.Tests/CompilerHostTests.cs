/*
 * Runs the built dotnet-compile-postsharp program as a child dotnet process against throwaway
 * projects and checks its exit code and console output. Each project is a temporary folder holding
 * one C# source, a response file of compiler options and the program's configuration file. Run
 * starts the program in that folder with Windows' folder variables removed. One test compiles the
 * project and then runs the woven assembly, one checks that the native hosts are refused, and one
 * checks the exit code for bad arguments.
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
        /// Climbs from the test's output folder to the repository root and into the program's own
        /// output folder, reusing the name of the parent of the test's output folder.
        /// </summary>
        private static readonly string program = Path.GetFullPath( Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "projects", "dotnet-compile-postsharp", "bin",
            new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net8.0", "dotnet-compile-postsharp.dll" ) );

        private static (int ExitCode, string Output) Run( string directory, params string[] arguments )
        {
            var startInfo = new ProcessStartInfo( "dotnet" ) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            // As on a machine without Windows' folder variables: the client falls back to the temporary folder.
            foreach ( var variable in new[] { "PROGRAMDATA", "LOCALAPPDATA", "TEMP" } )
            {
                startInfo.Environment.Remove( variable );
            }

            startInfo.ArgumentList.Add( program );
            foreach ( var argument in arguments )
            {
                startInfo.ArgumentList.Add( argument );
            }

            using var process = Process.Start( startInfo )!;
            // Standard error is drained in the background while standard output is read to the
            // end, because reading the two pipes one after the other could block once the child
            // fills the other pipe's buffer. The returned output puts stdout before stderr.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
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
            File.WriteAllText( Path.Combine( directory, "C.cs" ), "public static class C { public static void Main() { System.Console.WriteLine( \"hello \" + 6 * 7 ); } }" );
            // The references come from the running runtime's folder, so the source compiles
            // against the framework the tests themselves run on.
            var references = new[] { "System.Runtime.dll", "System.Console.dll", "System.Private.CoreLib.dll" }
                .Select( r => Path.Combine( RuntimeEnvironment.GetRuntimeDirectory(), r ) );
            File.WriteAllLines( Path.Combine( directory, "compile.rsp" ),
                new[] { $"--temp-output:{directory}/obj/", $"--out:{directory}/bin/Lib.dll", "--target-framework:.NETCoreApp,Version=v8.0", "--emit-entry-point:true" }
                    .Concat( references.Select( r => "--reference:" + r ) )
                    .Append( "C.cs" ) );
            Directory.CreateDirectory( Path.Combine( directory, "bin" ) );
            // The text the test passes becomes the program's configuration file, for example the
            // tool folder and the host to use.
            File.WriteAllText( Path.Combine( directory, "dotnet-compile-postsharp.cfg" ), configuration );
            return directory;
        }

        [Fact]
        public void CompilesTheProjectAndTheManagedHostWritesTheAssemblyBack()
        {
            // The host that the build lays out beside the program; no /Host: off Windows is the managed host.
            var directory = NewProject( "/ToolDirectory:" + Path.Combine( Path.GetDirectoryName( program )!, "tools" ) + "\n" );

            var (exitCode, output) = Run( directory, "@compile.rsp" );

            Assert.True( exitCode == 0, output );
            Assert.Contains( "complete -- 0 errors, 0 warnings", output );

            // The C# compiler's output was moved aside for the host, which wrote the assembly back in its place.
            var input = File.ReadAllBytes( Path.Combine( directory, "obj", "Before-PostSharp", "Lib.dll" ) );
            Assert.NotEqual( input, File.ReadAllBytes( Path.Combine( directory, "bin", "Lib.dll" ) ) );
            // The runtime configuration lets dotnet start the library as an application, and its
            // Major roll-forward allows a later major runtime when 8.0 is absent.
            File.WriteAllText( Path.Combine( directory, "bin", "Lib.runtimeconfig.json" ),
                "{ \"runtimeOptions\": { \"tfm\": \"net8.0\", \"rollForward\": \"Major\", \"framework\": { \"name\": \"Microsoft.NETCore.App\", \"version\": \"8.0.0\" } } }" );
            var startInfo = new ProcessStartInfo( "dotnet", Path.Combine( directory, "bin", "Lib.dll" ) ) { RedirectStandardOutput = true };
            using ( var process = Process.Start( startInfo )! )
            {
                // The source prints "hello " followed by 6 * 7, so "hello 42" shows that the woven
                // entry point still runs the original code.
                Assert.Equal( "hello 42", process.StandardOutput.ReadToEnd().Trim() );
                process.WaitForExit();
            }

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

            Assert.Equal( 1, exitCode );
            Assert.Contains( "error : The host " + host + " is a native Windows program; on this system use the managed host (/Host:Managed).", output );
        }

        [Theory]
        [InlineData( "Not enough arguments" )]
        [InlineData( "RSP expected as a first argument", "compile.txt" )]
        [InlineData( "RSP does not exist", "@missing.rsp" )]
        public void BadArgumentsExitWithTen( string message, params string[] arguments )
        {
            // Each case runs in a fresh empty folder, so "@missing.rsp" really is absent. The
            // cases cover no arguments, a first argument without @, and a response file that does
            // not exist.
            var (exitCode, output) = Run( NewDirectory(), arguments );

            Assert.Equal( 10, exitCode );
            Assert.Contains( message, output );
        }
    }
}
