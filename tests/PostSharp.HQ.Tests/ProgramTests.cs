/*
 * Runs the console program as a separate Mono process on a fresh temporary profile folder. It
 * checks the program's effects by reading the XML files in which Mono's registry emulation stores
 * settings. Run points both HOME and MONO_REGISTRY_PATH at that folder, so user values land under
 * HOME's .mono folder and machine values under the registry path, both of which Dispose removes.
 * Each test checks the exit code before it reads the stored values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostSharp.HQ.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string profile = Path.Combine( Path.GetTempPath(), "hq-program-" + Guid.NewGuid().ToString( "N" ) );

        public ProgramTests() => Directory.CreateDirectory( this.profile );

        public void Dispose() => Directory.Delete( this.profile, true );

        // Starts PostSharp.HQ.exe (or 105's program of the 3.x-4.3 line) under Mono on a fresh profile; /q keeps it from
        // allocating a console.
        private int Run( out string output, string arguments, string program = "PostSharp.HQ.exe" )
        {
            var startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, program ) + "\" " + arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // HOME decides where the CurrentUser values go, which UserSettings reads;
            // MONO_REGISTRY_PATH decides where the LocalMachine values go, which AllUsersLicenses
            // reads.
            startInfo.EnvironmentVariables["HOME"] = this.profile;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.profile;

            using ( var process = Process.Start( startInfo ) )
            {
                // Reading all output before WaitForExit stops a full output pipe from blocking the
                // child while the test waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private Dictionary<string, string> UserSettings
        {
            get
            {
                var file = Path.Combine( this.profile, ".mono", "registry", "CurrentUser", "software", "brinemex", "postsharp 3", "values.xml" );
                // Maps each value element's name attribute to its text. A missing file or a
                // repeated name throws, so this is read only after a command that is expected to
                // have written settings.
                return XDocument.Load( file ).Root.Elements( "value" ).ToDictionary( v => (string) v.Attribute( "name" ), v => v.Value );
            }
        }

        // The licences registered for all users (values of the LicenseKeys key of the machine's settings).
        private string[] AllUsersLicenses
        {
            get
            {
                var file = Path.Combine( this.profile, "LocalMachine", "software", "brinemex", "postsharp 3", "licensekeys", "values.xml" );
                // A missing key folder means no licence is registered, so an empty array is
                // returned instead of failing to load.
                return File.Exists( file ) ? XDocument.Load( file ).Root.Elements( "value" ).Select( v => v.Value ).ToArray() : new string[0];
            }
        }

        [Fact]
        public void ConsoleCommandsSetTheReportingChoicesAndAWrongCommandLinePrintsTheUsage()
        {
            // The extra argument after /reset makes the command line invalid, which gives exit
            // code 1 and the usage text.
            Assert.Equal( 1, this.Run( out string usage, "/q /reset extra" ) );
            Assert.Contains( "PostSharp.HQ.exe /register-all <license>", usage );

            Assert.Equal( 0, this.Run( out _, "/q /disable" ) );
            Assert.Equal( ("2", "2", ""), (this.UserSettings["ErrorReportingAction"], this.UserSettings["UsageReportingAction"], this.UserSettings["Email"]) );

            Assert.Equal( 0, this.Run( out _, "/q /reset" ) );
            Assert.Equal( ("0", "0"), (this.UserSettings["ErrorReportingAction"], this.UserSettings["UsageReportingAction"]) );
        }

        [Fact]
        public void TheV3ProgramRegistersALicenseServerForAllUsersRefusesAMadeUpKeyAndPrintsItsUsage()
        {
            const string program = "PostSharp.HQ.v3.0.exe", server = "http://localhost:9/ls";

            Assert.Equal( 1, this.Run( out string usage, "/q /register-all", program ) );
            Assert.Contains( "PostSharp.HQ.exe /unregister-all <license>", usage );

            Assert.Equal( 0, this.Run( out _, "/q /register-all " + server, program ) );
            // The made-up key still exits with 0, but the list checked next holds only the server
            // URL, so the key was not stored.
            Assert.Equal( 0, this.Run( out _, "/q /register-all AAAA-BBBB-CCCC", program ) );
            Assert.Equal( new[] { server }, this.AllUsersLicenses );

            Assert.Equal( 0, this.Run( out _, "/q /unregister-all " + server, program ) );
            Assert.Empty( this.AllUsersLicenses );
        }
    }
}
