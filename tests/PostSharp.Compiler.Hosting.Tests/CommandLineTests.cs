using System;
using System.Diagnostics;
using System.IO;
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
        private readonly string directory = Path.Combine( Path.GetTempPath(), "pshost-" + Guid.NewGuid().ToString( "N" ) );

        public CommandLineTests()
        {
            Directory.CreateDirectory( Path.Combine( this.directory, "home" ) );
            Directory.CreateDirectory( Path.Combine( this.directory, "machine" ) );
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.dll" ), Path.Combine( this.directory, "Lib.dll" ) );
        }

        public void Dispose() => Directory.Delete( this.directory, true );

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
            startInfo.EnvironmentVariables["HOME"] = Path.Combine( this.directory, "home" );
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.directory, "machine" );

            return Process.Start( startInfo );
        }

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

        [Fact]
        public void WithoutArgumentsItPrintsTheUsage()
        {
            Assert.Equal( 2, this.Run( "", out string output ) );
            Assert.Contains( "Usage: PostSharp.Compiler.Hosting.CommandLine", output );
            Assert.Contains( "error: Not enough arguments.", output );
        }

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
        public void AnAssemblyGoesThroughLicenceCheckAndCommandLineToTheEngineWhichStopsAtLoading()
        {
            Assert.Equal( 1, this.Run( "Lib.dll /L:garbage", out string output ) );

            // The licence manager read the licence string, which has the shape of no key.
            Assert.Contains( "warning PS0301", output );

            // The code model read the module; no task weaves and writes it.
            string input = Path.Combine( this.directory, "Lib.dll" );
            Assert.Contains( input + ": error PSH007: The module PostSharp.dll was read from " + input + ", but no task weaves and writes it", output );
            Assert.Contains( "complete -- 1 errors, 1 warnings", output );
        }

        [Fact]
        public void AFileThatIsNoAssemblyStopsAtLoading()
        {
            File.WriteAllText( Path.Combine( this.directory, "Bad.dll" ), "not an assembly" );

            Assert.Equal( 1, this.Run( "/nologo Bad.dll", out string output ) );
            string input = Path.Combine( this.directory, "Bad.dll" );
            Assert.Contains( input + ": error PSH001: The assembly " + input + " cannot be loaded: The file '" + input + "' is not a .NET module", output );
        }

        [Theory]
        [InlineData( "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Property Name='Input' Value='{$Folder}/Lib.dll'/></Project>", 1, "error PSH007" )]
        [InlineData( "<Project><Property Name='Input' Value='Lib.dll'/></Project>", 1, "error PSH003" )]
        [InlineData( "<Project xmlns='http://schemas.postsharp.org/1.0/configuration'><Property/></Project>", 1, "error PSH004" )]
        [InlineData( "<Project", 1, "error PSH005" )]
        public void TheProjectFileGivesProperties( string projectFile, int exitCode, string message )
        {
            File.WriteAllText( Path.Combine( this.directory, "Lib.psproj" ), projectFile );

            Assert.Equal( exitCode, this.Run( "/nologo Lib.psproj \"/P:Folder=" + this.directory + "\"", out string output ) );
            Assert.Contains( message, output );
        }

        [Fact]
        public void AMissingProjectFileStopsTheBuild()
        {
            Assert.Equal( 1, this.Run( "/nologo Lib.dll /X:Missing.psproj", out string output ) );
            Assert.Contains( "error: Project file does not exist: \"Missing.psproj\".", output );
        }

        [Theory]
        [InlineData( "/u /E:PSH007", 0, "[Expected Error] The module" )]
        [InlineData( "/u /E:PS9999", 14, "Message PS9999 was expected but not received." )]
        [InlineData( "/u", 13, "error PSH007" )]
        public void ExpectedMessagesDecideTheExitCode( string arguments, int exitCode, string text )
        {
            Assert.Equal( exitCode, this.Run( "/nologo Lib.dll " + arguments, out string output ) );
            Assert.Contains( text, output );
        }

        [Fact]
        public void WhenEveryCoreIsBusyTheBuildWaitsForTheSemaphore()
        {
            NetFrameworkDefaultPlatformServices.Initialize();
            int slots = Environment.ProcessorCount;

            using ( ISystemSemaphore semaphore = SystemServiceLocator.GetService<ISystemSemaphoreProvider>().Get( slots, slots, "PostSharp", out _ ) )
            {
                for ( int i = 0; i < slots; i++ )
                    Assert.True( semaphore.WaitOne( 60000 ) );

                using ( Process process = this.Start( "/nologo Lib.dll" ) )
                {
                    var errors = process.StandardError.ReadToEndAsync();
                    string firstLine = process.StandardOutput.ReadLine();
                    Assert.Equal( "All CPU cores are busy. Waiting for a CPU core to be available.", firstLine );
                    Assert.False( process.HasExited );

                    semaphore.Release();
                    string rest = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    Assert.Contains( "waited", rest );
                    Assert.Contains( "error PSH007", errors.Result );
                    Assert.Equal( 1, process.ExitCode );
                }

                for ( int i = 0; i < slots - 1; i++ )
                    semaphore.Release();
            }
        }
    }
}
