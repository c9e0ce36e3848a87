/*
 * Runs the settings program as a separate Mono process on a throwaway profile directory, so its
 * registry, upload queue and temporary files all land inside that directory. Each test instance
 * gets its own profile: the constructor creates it and Dispose deletes it recursively. Run points
 * HOME, MONO_REGISTRY_PATH and TMPDIR at that profile. WriteUserSetting seeds the Mono registry
 * that the program reads, and ReadKey inspects what the program wrote back; both use the same
 * values.xml layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostSharp.Settings.UI.Tests
{
    // PostSharp.Settings.UI.exe started under Mono on a fresh profile: what its Main does without a window.
    public class SettingsWindowProgramTests : IDisposable
    {
        private const string settingsKey = "software/brinemex/postsharp 3";

        /// <summary>
        /// A new GUID per instance keeps profiles from different tests or earlier runs apart.
        /// </summary>
        private readonly string profile = Path.Combine( Path.GetTempPath(), "settings-ui-" + Guid.NewGuid().ToString( "N" ) );

        private string Home => Path.Combine( this.profile, "home" );

        /// <summary>
        /// The Mono file registry keeps each key as a directory under .mono/registry/CurrentUser
        /// holding a values.xml file, and this path mirrors that layout for the settings key.
        /// </summary>
        private string UserKey => Path.Combine( this.Home, ".mono", "registry", "CurrentUser", settingsKey );

        private string UploadQueue => Path.Combine( this.Home, ".local", "share", "PostSharp", "UploadQueue" );

        public SettingsWindowProgramTests()
        {
            Directory.CreateDirectory( this.Home );
            Directory.CreateDirectory( Path.Combine( this.profile, "machine" ) );
            MapConsoleFunctions();
        }

        public void Dispose() => Directory.Delete( this.profile, true );

        // Puts the console map of stubs/kernel32-console into the program's configuration file.
        private static void MapConsoleFunctions()
        {
            string configPath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Settings.UI.exe.config" );
            XDocument config = File.Exists( configPath ) ? XDocument.Load( configPath ) : new XDocument( new XElement( "configuration" ) );
            // The map is inserted only when no dllmap element exists, so the configuration file is
            // written at most once and an existing map is kept. A missing configuration file is
            // replaced by a bare configuration root, which is then saved.
            if ( !config.Root.Elements( "dllmap" ).Any() )
            {
                config.Root.AddFirst( XElement.Load( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "dllmap.xml" ) ) );
                config.Save( configPath );
            }
        }

        private int Run( out string output, params string[] args )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Settings.UI.exe" ) + "\" " +
                            string.Join( " ", args.Select( a => "\"" + a + "\"" ) ),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            startInfo.EnvironmentVariables["HOME"] = this.Home;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.profile, "machine" );
            startInfo.EnvironmentVariables["TMPDIR"] = this.profile;

            using ( Process process = Process.Start( startInfo ) )
            {
                // An empty line is written to standard input so that a read of a line by the
                // program returns instead of waiting.
                process.StandardInput.WriteLine();
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot stall the child while the test waits on it.
                output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private void WriteUserSetting( string name, int value )
        {
            Directory.CreateDirectory( this.UserKey );
            // Overwrites values.xml with a single int value, so each call replaces any value
            // written earlier in the same key.
            new XElement( "values", new XElement( "value", new XAttribute( "name", name ), new XAttribute( "type", "int" ), value ) )
                .Save( Path.Combine( this.UserKey, "values.xml" ) );
        }

        private static Dictionary<string, string> ReadKey( string directory )
        {
            string file = Path.Combine( directory, "values.xml" );
            // A key that the program never created gives an empty dictionary rather than an
            // exception.
            return File.Exists( file )
                ? XDocument.Load( file ).Root.Elements( "value" ).ToDictionary( v => (string) v.Attribute( "name" ), v => v.Value )
                : new Dictionary<string, string>();
        }

        [Theory]
        [InlineData( "/unknown" )]
        [InlineData( "/license", "extra" )]
        [InlineData( "/notify-license", "text", "loud" )]
        public void WrongCommandLinePrintsTheUsageAndExitsWith1( params string[] args )
        {
            Assert.Equal( 1, this.Run( out string output, args ) );
            Assert.Contains( "Usage:", output );
            Assert.Contains( "PostSharp.Settings.UI.exe /report <file> [<exception-reporting-kind>]", output );
        }

        // /report <file>: the user's error-reporting choice decides without asking; "no" deletes the report, "yes" queues
        // it for upload and records the issue as to be sent.
        [Theory]
        [InlineData( 2, false )]
        [InlineData( 1, true )]
        public void ReportFollowsTheErrorReportingChoice( int errorReportingAction, bool queued )
        {
            // With 1, the report is expected to move into UploadQueue and to appear under "1a2b3c"
            // in the issues key with value "0". With 2, the report is gone, nothing is queued and
            // no issue entry is written.
            this.WriteUserSetting( "ErrorReportingAction", errorReportingAction );
            string report = Path.Combine( this.profile, "exception-1a2b3c-20261216.psf" );
            File.WriteAllText( report, "report" );

            Assert.Equal( 0, this.Run( out _, "/report", report ) );

            Assert.False( File.Exists( report ) );
            Assert.Equal( queued, File.Exists( Path.Combine( this.UploadQueue, Path.GetFileName( report ) ) ) );
            // Both a missing key and a missing value map to null, so the "no" case passes only if
            // no issue entry exists.
            Assert.Equal( queued ? "0" : null, ReadKey( Path.Combine( this.UserKey, "issues" ) ).TryGetValue( "1a2b3c", out string status ) ? status : null );
        }
    }
}
