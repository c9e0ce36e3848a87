/*
 * Runs the installer's custom-action program under Mono inside a throwaway folder tree. It checks
 * the install, commit, uninstall and rollback actions on the MSBuild
 * Custom.After.Microsoft.Common.targets files. Run points ProgramFiles, TMPDIR and
 * MONO_REGISTRY_PATH into that tree, so the program finds the installation folder from a fake
 * registry key, edits targets files under pf and writes its log under tmp. Install prepares the
 * key and an existing v4.0 targets file, then runs install with a state file. Commit and rollback
 * take that state file to keep or undo the changes, while uninstall is run without one.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PostSharp.Setup.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The v4.0 targets file holds this text before install, so tests can compare it with the
        /// backup and with the file after rollback.
        /// </summary>
        private const string Original = "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n  <PropertyGroup />\n</Project>";

        private readonly string root = Path.Combine( Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString( "N" ) );
        private readonly string registry, programFiles, temp, location, stateFile;

        public InstallerTests()
        {
            this.registry = Path.Combine( this.root, "registry" );
            this.programFiles = Path.Combine( this.root, "pf" );
            this.temp = Path.Combine( this.root, "tmp" );
            this.location = Path.Combine( this.root, "install" );
            this.stateFile = Path.Combine( this.root, "state.xml" );
            Directory.CreateDirectory( this.programFiles );
            Directory.CreateDirectory( this.temp );
            Directory.CreateDirectory( this.location );
        }

        public void Dispose() => Directory.Delete( this.root, true );

        private string Targets( string version ) => Path.Combine( this.programFiles, "MSBuild", version, "Custom.After.Microsoft.Common.targets" );

        /// <summary>
        /// Errors are read from this log and not from the console, since Run redirects no output.
        /// </summary>
        private string Log => File.ReadAllText( Path.Combine( this.temp, "PostSharp 2.0 Setup Custom Actions.log" ) );

        // The installation folder key, as Mono's registry emulation stores it.
        private void CreateInstallationKey()
        {
            // Mono's registry emulation keeps each key as a folder with lower-case names and its
            // values in values.xml. The Location value is the folder in which Import expects the
            // targets file.
            string key = Path.Combine( this.registry, "LocalMachine", "software", "brinemex", "postsharp 2.0" );
            Directory.CreateDirectory( key );
            File.WriteAllText( Path.Combine( key, "values.xml" ),
                               "<values><value name=\"Location\" type=\"string\">" + this.location + "</value></values>" );
        }

        private int Run( params string[] args )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Installer.exe" ) + "\" " +
                            string.Join( " ", args ),
                UseShellExecute = false
            };
            startInfo.EnvironmentVariables["ProgramFiles"] = this.programFiles;
            // With the (x86) variable removed, the test tree is the only Program Files location
            // set in the child's environment.
            startInfo.EnvironmentVariables.Remove( "ProgramFiles(x86)" );
            startInfo.EnvironmentVariables["TMPDIR"] = this.temp;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.registry;

            using ( Process process = Process.Start( startInfo ) )
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private string Import => "<Import Project=\"" + Path.Combine( this.location, "PostSharp.targets" ) + "\"";

        private void Install()
        {
            this.CreateInstallationKey();
            // Only the v4.0 targets file exists beforehand. The v2.0 and v3.5 files are created by
            // install, which is why the rollback test expects v2.0 to be deleted.
            Directory.CreateDirectory( Path.GetDirectoryName( this.Targets( "v4.0" ) ) );
            File.WriteAllText( this.Targets( "v4.0" ), Original );
            Assert.Equal( 0, this.Run( "/q", "install", this.stateFile ) );
        }

        [Fact]
        public void InstallAddsTheImport()
        {
            this.Install();

            foreach ( string version in new[] { "v2.0", "v3.5", "v4.0" } )
            {
                Assert.Contains( this.Import, File.ReadAllText( this.Targets( version ) ) );
            }

            // The import is added, and the file's existing PropertyGroup is kept.
            Assert.Contains( "<PropertyGroup />", File.ReadAllText( this.Targets( "v4.0" ) ) );
            Assert.Equal( Original, File.ReadAllText( this.Targets( "v4.0" ) + ".bak" ) );
            Assert.True( File.Exists( this.stateFile ) );
        }

        [Fact]
        public void UninstallRemovesTheImport()
        {
            this.Install();
            Assert.Equal( 0, this.Run( "/q", "commit", this.stateFile ) );

            Assert.Equal( 0, this.Run( "/q", "uninstall" ) );

            string targets = File.ReadAllText( this.Targets( "v4.0" ) );
            Assert.DoesNotContain( "<Import", targets );
            Assert.DoesNotContain( "Setup Program", targets );
            Assert.Contains( "<PropertyGroup />", targets );
        }

        [Fact]
        public void CommitKeepsTheChangesAndDropsTheBackups()
        {
            this.Install();

            Assert.Equal( 0, this.Run( "/q", "commit", this.stateFile ) );

            Assert.Contains( this.Import, File.ReadAllText( this.Targets( "v4.0" ) ) );
            Assert.False( File.Exists( this.Targets( "v4.0" ) + ".bak" ) );
            Assert.False( File.Exists( this.stateFile ) );
        }

        [Fact]
        public void RollbackRestoresModifiedFilesAndDeletesCreatedOnes()
        {
            this.Install();

            Assert.Equal( 0, this.Run( "/q", "rollback", this.stateFile ) );

            Assert.Equal( Original, File.ReadAllText( this.Targets( "v4.0" ) ) );
            Assert.False( File.Exists( this.Targets( "v4.0" ) + ".bak" ) );
            Assert.False( File.Exists( this.Targets( "v2.0" ) ) );
            Assert.False( File.Exists( this.stateFile ) );
        }

        /// <summary>
        /// Each row gives the expected exit code, a message expected in the log and the command
        /// line. The last check shows that none of these failures write anything into the Program
        /// Files folder.
        /// </summary>
        [Theory]
        [InlineData( 2, "Cannot find the PostSharp installation directory.", "/q", "install" )]
        [InlineData( 1, "Invalid action: {reinstall}.", "/q", "reinstall" )]
        [InlineData( 4, "State filename must be provided.", "/q", "commit" )]
        [InlineData( 5, "The state file does not exist.", "/q", "rollback", "missing.xml" )]
        public void MistakesEndWithTheirExitCode( int exitCode, string error, params string[] args )
        {
            Assert.Equal( exitCode, this.Run( args ) );
            Assert.Contains( error, this.Log );
            Assert.Empty( Directory.GetFileSystemEntries( this.programFiles ) );
        }
    }
}
