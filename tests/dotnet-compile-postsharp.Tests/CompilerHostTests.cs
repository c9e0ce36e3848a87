using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Xunit;

namespace PostSharp.Compiler.Hosting.NetCoreCli.Tests
{
    public class CompilerHostTests
    {
        private static readonly string program = Path.GetFullPath( Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "projects", "dotnet-compile-postsharp", "bin",
            new DirectoryInfo( AppContext.BaseDirectory ).Parent!.Name, "net8.0", "dotnet-compile-postsharp.dll" ) );

        private static (int ExitCode, string Output) Run( string directory, params string[] arguments )
        {
            var startInfo = new ProcessStartInfo( "dotnet" ) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add( program );
            foreach ( var argument in arguments )
            {
                startInfo.ArgumentList.Add( argument );
            }

            using var process = Process.Start( startInfo )!;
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

        [Fact]
        public void CompilesProjectAndStartsTheHost()
        {
            var directory = NewDirectory();
            File.WriteAllText( Path.Combine( directory, "C.cs" ), "public class C { }" );
            var references = Directory.GetFiles( RuntimeEnvironment.GetRuntimeDirectory(), "System.Runtime.dll" )
                .Concat( Directory.GetFiles( RuntimeEnvironment.GetRuntimeDirectory(), "System.Private.CoreLib.dll" ) );
            File.WriteAllLines( Path.Combine( directory, "compile.rsp" ),
                new[] { $"--temp-output:{directory}/obj/", $"--out:{directory}/bin/Lib.dll", "--target-framework:.NETCoreApp,Version=v8.0" }
                    .Concat( references.Select( r => "--reference:" + r ) )
                    .Append( "C.cs" ) );
            Directory.CreateDirectory( Path.Combine( directory, "bin" ) );
            File.WriteAllText( Path.Combine( directory, "dotnet-compile-postsharp.cfg" ), "/ToolDirectory:tools\n/Host:Native\n" );
            Directory.CreateDirectory( Path.Combine( directory, "tools", "bin.Release" ) );
            File.WriteAllText( Path.Combine( directory, "tools", "bin.Release", "PostSharp.Compiler.Engine.dll" ), "" );

            var (exitCode, output) = Run( directory, "@compile.rsp" );

            // The C# compiler's output was moved aside for the weaver; the host it then starts does not exist yet.
            using ( var reader = new PEReader( File.OpenRead( Path.Combine( directory, "obj", "Before-PostSharp", "Lib.dll" ) ) ) )
            {
                var metadata = reader.GetMetadataReader();
                Assert.Contains( metadata.TypeDefinitions, t => metadata.GetString( metadata.GetTypeDefinition( t ).Name ) == "C" );
            }

            Assert.Equal( 1, exitCode );
            Assert.Contains( "error : Cannot start the process \"" + Path.Combine( directory, "tools", "bin.Release", "postsharp-net40-x86-native.exe" ), output );
        }

        [Theory]
        [InlineData( "Not enough arguments" )]
        [InlineData( "RSP expected as a first argument", "compile.txt" )]
        [InlineData( "RSP does not exist", "@missing.rsp" )]
        public void BadArgumentsExitWithTen( string message, params string[] arguments )
        {
            var (exitCode, output) = Run( NewDirectory(), arguments );

            Assert.Equal( 10, exitCode );
            Assert.Contains( message, output );
        }
    }
}
