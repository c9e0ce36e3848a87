using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// The build client's .NET route as a new user takes it: an SDK project (net48) that imports the MSBuild tasks'
    /// targets file, and sets nothing else but the .NET tools (a .NET Framework project takes the .NET Framework tools by
    /// default), is built with `dotnet build`; the client restores the compiler's
    /// dependencies, builds its deps file from the project's assets file, starts the host that the build laid out beside
    /// the targets with `dotnet exec`, and the host writes the built assembly in place of the compiler's.
    /// </summary>
    public class BuildClientRouteTests : IDisposable
    {
        private static readonly string configuration = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory ).Parent.Name;
        private static readonly string root = Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".." ) );

        private readonly string directory = Path.Combine( Path.GetTempPath(), "pshostroute-" + Guid.NewGuid().ToString( "N" ) );

        public void Dispose() => Directory.Delete( this.directory, true );

        [Fact]
        public void TheBuildClientStartsTheHostWhichWritesTheBuiltAssembly()
        {
            Directory.CreateDirectory( this.directory );
            string targets = Path.Combine( root, "projects", "PostSharp.MSBuild", "bin", configuration, "net8.0", "PostSharp.targets" );
            File.WriteAllText( Path.Combine( this.directory, "Lib.csproj" ),
                               "<Project Sdk='Microsoft.NET.Sdk'><PropertyGroup><TargetFramework>net48</TargetFramework><OutputType>Exe</OutputType>" +
                               "<PostSharpToolsFramework>netcoreapp2.1</PostSharpToolsFramework></PropertyGroup>" +
                               "<Import Project='" + targets + "' /></Project>" );
            File.WriteAllText( Path.Combine( this.directory, "C.cs" ), "public static class C { public static void Main() { System.Console.WriteLine( \"hello \" + 6 * 7 ); } }" );

            ProcessStartInfo startInfo = new ProcessStartInfo( "dotnet",
                                                               "build Lib.csproj -nologo -nodeReuse:false" )
            {
                WorkingDirectory = this.directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
            startInfo.EnvironmentVariables["MSBUILDDISABLENODEREUSE"] = "1";

            string output;
            int exitCode;
            using ( Process process = Process.Start( startInfo ) )
            {
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            Assert.True( exitCode == 0, output );

            // The compiler's assembly was kept as the host's input; the host wrote the one the build goes on with.
            string obj = Path.Combine( this.directory, "obj", "Debug", "net48" );
            byte[] input = File.ReadAllBytes( Path.Combine( obj, "PostSharp", "Before-PostSharp", "Lib.exe" ) );
            Assert.NotEqual( input, File.ReadAllBytes( Path.Combine( obj, "Lib.exe" ) ) );

            startInfo = new ProcessStartInfo( "mono", "\"" + Path.Combine( this.directory, "bin", "Debug", "net48", "Lib.exe" ) + "\"" )
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using ( Process process = Process.Start( startInfo ) )
            {
                Assert.Equal( "hello 42", process.StandardOutput.ReadToEnd().Trim() );
                process.WaitForExit();
            }
        }
    }
}
