using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    /// <summary>
    /// The command line, started as a program: argument errors, then runs that pass the parallelism semaphore and the
    /// licence check, read the command line and the project files and go into the engine, which stops at the loading
    /// of the assembly.
    /// </summary>
    public class CommandLineTests
    {
        private const string projectFile = @"<Project xmlns=""http://schemas.postsharp.org/1.0/configuration"">{0}</Project>";

        [Fact]
        public void WithoutArgumentsTheUsageIsPrinted()
        {
            using ( HostRunner host = new HostRunner() )
            {
                Assert.Equal( 10, host.Run( "" ) );
                Assert.Contains( "Usage: PostSharp.Compiler.Hosting.CommandLine", host.Output );
                Assert.Contains( "error: Not enough arguments.", host.Output );
            }
        }

        [Theory]
        [InlineData( "/P:NoValue Lib.dll", "error: Cannot parse the argument {/P:NoValue} at position {0} from command line." )]
        [InlineData( "Lib.dll Other.dll", "error: Invalid argument: {Other.dll}. More than one input has been specified." )]
        [InlineData( "@missing.rsp", "error: Error loading arguments from file. File 'missing.rsp' given by command line at position {0}." )]
        public void InvalidArgumentsAreReported( string arguments, string error )
        {
            using ( HostRunner host = new HostRunner() )
            {
                Assert.Equal( 10, host.Run( arguments ) );
                Assert.Contains( error, host.Output );
            }
        }

        [Fact]
        public void AProjectAndAnAssemblyGoIntoTheEngineUntilTheLoadingStep()
        {
            using ( HostRunner host = new HostRunner() )
            {
                host.Write( "postsharp.config", string.Format( projectFile, @"<Property Name=""Output"" Value=""bin/Lib.dll"" />" ) );
                host.WriteAssembly( "Lib.dll" );

                Assert.Equal( 11, host.Run( "postsharp.config Lib.dll" ) );
                Assert.Contains( "Copyright", host.Output );
                Assert.Contains( host.PathOf( "Lib.dll" ) + ": error ProjectLoad: Cannot load the assembly", host.Output );
                Assert.Contains( "complete -- 1 errors, 0 warnings", host.Output );
            }
        }

        [Fact]
        public void ALicenseKeyThatCannotBeReadIsReported()
        {
            using ( HostRunner host = new HostRunner() )
            {
                host.WriteAssembly( "Lib.dll" );

                Assert.Equal( 11, host.Run( "/NoLogo /L:ABCD-EFGH Lib.dll" ) );
                Assert.Contains( "warning PS0301: PS0301: ABCD-EFGH", host.Output );
                Assert.Contains( "complete -- 1 errors, 1 warnings", host.Output );
            }
        }

        [Theory]
        [InlineData( "/U /E:ProjectLoad", 0 )]
        [InlineData( "/U /E:ProjectLoad /E:PS0301", 14 )]
        [InlineData( "/U", 13 )]
        public void ExpectedMessagesDecideTheExitCodeInTestMode( string switches, int exitCode )
        {
            using ( HostRunner host = new HostRunner() )
            {
                host.WriteAssembly( "Lib.dll" );

                Assert.Equal( exitCode, host.Run( "/NoLogo " + switches + " Lib.dll" ) );
            }
        }

        [Theory]
        [InlineData( "<Using File=\"more.config\" />", "more.config", "<Property Name=\"Name\" Value=\"Lib\" /><Property Name=\"Input\" Value=\"{$Name}.dll\" />", null )]
        [InlineData( "<Property Value=\"x\" />", null, null, "error ProjectFile: A Property element has no Name." )]
        [InlineData( "", "other.config", null, "error: Project file does not exist" )]
        public void ProjectFilesGiveTheProperties( string content, string otherFile, string otherContent, string error )
        {
            using ( HostRunner host = new HostRunner() )
            {
                host.WriteAssembly( "Lib.dll" );
                host.Write( "postsharp.config", string.Format( projectFile, content ) );
                if ( otherContent != null )
                    host.Write( otherFile, string.Format( projectFile, otherContent ) );

                Assert.Equal( 11, host.Run( "/NoLogo postsharp.config" + ( otherContent == null && otherFile != null ? " " + otherFile : "" ) ) );
                Assert.Contains( error ?? host.PathOf( "Lib.dll" ) + ": error ProjectLoad", host.Output );
            }
        }
    }
}
