using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PostSharp.Setup.Tests
{
    // Starts PostSharp.Installer.exe under Mono as the installer does (/q), with the machine registry, %ProgramFiles%
    // and %TEMP% pointed at a temporary folder.
    public class InstallerTests : IDisposable
    {
        const string original = "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n  <PropertyGroup><X>1</X></PropertyGroup>\n</Project>\n";

        readonly string root = Path.Combine( Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString( "N" ) );
        readonly string installDir, programFiles, registry;

        public InstallerTests()
        {
            this.installDir = Path.Combine( this.root, "install" );
            this.programFiles = Path.Combine( this.root, "ProgramFiles" );
            this.registry = Path.Combine( this.root, "registry" );
            Directory.CreateDirectory( this.installDir );
            Directory.CreateDirectory( Path.Combine( this.root, "tmp" ) );
            Directory.CreateDirectory( Path.GetDirectoryName( Targets( "v4.0" ) ) );
            File.WriteAllText( Targets( "v4.0" ), original );
        }

        public void Dispose() => Directory.Delete( this.root, true );

        string Targets( string version ) => Path.Combine( this.programFiles, "MSBuild", version, "Custom.After.Microsoft.Common.targets" );

        string Import => $"<Import Project=\"{this.installDir}/PostSharp.targets\"";

        // The installation folder as setup writes it: HKLM\SOFTWARE\BrineMex\PostSharp 2.0, value Location
        // (Mono's file-backed registry under MONO_REGISTRY_PATH).
        void WriteInstallKey()
        {
            string key = Path.Combine( this.registry, "LocalMachine", "software", "brinemex", "postsharp 2.0" );
            Directory.CreateDirectory( key );
            File.WriteAllText( Path.Combine( key, "values.xml" ),
                               $"<values>\n<value name=\"Location\" type=\"string\">{this.installDir}</value>\n</values>\n" );
        }

        int Run( params string[] args )
        {
            ProcessStartInfo start = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Installer.exe" ) + "\" /q " + string.Join( " ", args ),
                UseShellExecute = false,
                WorkingDirectory = this.root,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.registry;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["ProgramFiles"] = this.programFiles;
            start.EnvironmentVariables["TMPDIR"] = Path.Combine( this.root, "tmp" );
            using ( Process process = Process.Start( start ) )
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstallAddsImportAndRollbackRestores()
        {
            WriteInstallKey();

            Assert.Equal( 0, Run( "install", "state.xml" ) );
            string modified = File.ReadAllText( Targets( "v4.0" ) );
            Assert.Contains( "<X>1</X>", modified );
            Assert.Contains( Import, modified );
            Assert.Contains( Import, File.ReadAllText( Targets( "v2.0" ) ) );
            Assert.True( File.Exists( Targets( "v4.0" ) + ".bak" ) );

            Assert.Equal( 0, Run( "rollback", "state.xml" ) );
            Assert.Equal( original, File.ReadAllText( Targets( "v4.0" ) ) );
            Assert.False( File.Exists( Targets( "v4.0" ) + ".bak" ) );
            Assert.False( File.Exists( Targets( "v2.0" ) ) );
            Assert.False( File.Exists( Path.Combine( this.root, "state.xml" ) ) );
        }

        [Fact]
        public void UninstallRemovesImportAndCommitDropsBackup()
        {
            WriteInstallKey();
            Assert.Equal( 0, Run( "install" ) );

            Assert.Equal( 0, Run( "uninstall", "state.xml" ) );
            string text = File.ReadAllText( Targets( "v4.0" ) );
            Assert.DoesNotContain( Import, text );
            Assert.DoesNotContain( "added by PostSharp Setup Program", text );
            Assert.True( File.Exists( Targets( "v4.0" ) + ".bak" ) );

            Assert.Equal( 0, Run( "commit", "state.xml" ) );
            Assert.False( File.Exists( Targets( "v4.0" ) + ".bak" ) );
            Assert.DoesNotContain( Import, File.ReadAllText( Targets( "v4.0" ) ) );
        }

        [Theory]
        [InlineData( 2, true, "install" )]             // no installation folder in the registry
        [InlineData( 1, false, "frob" )]               // unknown action
        [InlineData( 4, false, "rollback" )]           // no state file named
        [InlineData( 5, false, "commit", "none.xml" )] // state file does not exist
        public void ErrorsGiveTheirExitCode( int exitCode, bool withoutKey, params string[] args )
        {
            if ( !withoutKey )
            {
                WriteInstallKey();
            }

            Assert.Equal( exitCode, Run( args ) );
            Assert.Equal( original, File.ReadAllText( Targets( "v4.0" ) ) );
        }
    }
}
