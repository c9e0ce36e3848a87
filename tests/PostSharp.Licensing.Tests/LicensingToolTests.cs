/*
 * Runs the licensing command-line tool under Mono, with HOME and MONO_REGISTRY_PATH pointed at
 * separate folders of a fresh temporary profile. It checks the tool's trimmed console output and
 * the settings files it writes. The overload with an out parameter returns the exit code, which
 * the usage case needs. The other overload asserts exit code 0 and returns the output, so refusals
 * such as a failed Display are also expected to exit with 0. Tests that change state find the
 * user's values.xml anywhere under the home folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostSharp.Licensing.Tests
{
    public class LicensingToolTests : IDisposable
    {
        private readonly string profile = Path.Combine( Path.GetTempPath(), "profile-" + Guid.NewGuid().ToString( "N" ) );

        public LicensingToolTests()
        {
            Directory.CreateDirectory( Path.Combine( this.profile, "home" ) );
            Directory.CreateDirectory( Path.Combine( this.profile, "machine" ) );
        }

        public void Dispose() => Directory.Delete( this.profile, true );

        private int Run( out string output, params string[] args )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Licensing.exe" ) + "\" " + string.Join( " ", args ),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["HOME"] = Path.Combine( this.profile, "home" );
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine( this.profile, "machine" );

            using ( Process process = Process.Start( startInfo ) )
            {
                // Trimming removes the trailing newline, so whole messages can be compared with
                // Assert.Equal.
                output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private string Run( params string[] args )
        {
            Assert.Equal( 0, this.Run( out string output, args ) );
            return output;
        }

        [Fact]
        public void NoArgumentPrintsTheUsage()
        {
            Assert.Equal( 1, this.Run( out string output ) );
            Assert.Contains( "PostSharp.Licensing.exe StartEvaluation", output );
        }

        [Fact]
        public void DisplayOnAFreshProfileFindsNoLicense()
        {
            Assert.Equal( "Cannot initialize the license manager.", this.Run( "Display" ) );
        }

        [Fact]
        public void StartEvaluationOpensFortyFiveDays()
        {
            // The expected end date is today plus 45 days, formatted by string.Format with the
            // current culture.
            Assert.Equal( string.Format( "Evaluation period ends on {0}.", DateTime.Today.AddDays( 45 ) ), this.Run( "StartEvaluation" ) );
        }

        [Fact]
        public void DisplayShowsTheEvaluationLicense()
        {
            this.Run( "StartEvaluation" );

            string license = this.Run( "Display" );

            Assert.StartsWith( "Version=2, LicenseId=0, LicenseType=Evaluation, Product=PostSharp20, Features=-1", license );
            Assert.Contains( "ValidTo=" + DateTime.Today.AddDays( 45 ), license );
        }

        [Fact]
        public void AnEndedEvaluationCannotBeReopened()
        {
            this.Run( "StartEvaluation" );

            // The evaluation started 50 days ago: it ended 5 days ago, within the window in which it may not start again.
            string values = Directory.GetFiles( Path.Combine( this.profile, "home" ), "values.xml", SearchOption.AllDirectories ).Single();
            XDocument document = XDocument.Load( values );
            document.Root.Elements( "value" ).Single( e => (string) e.Attribute( "name" ) == "Evaluation" )
                    .Value = DateTime.Today.AddDays( -50 ).ToString( "o", CultureInfo.InvariantCulture );
            document.Save( values );

            Assert.Equal( "Cannot open evaluation mode.", this.Run( "StartEvaluation" ) );
            Assert.Equal( "Cannot initialize the license manager.", this.Run( "Display" ) );
        }

        [Fact]
        public void ARegisteredMadeUpKeyIsStoredAndRefused()
        {
            const string key = "12-ABCDEFGHJKLMNPQRSTUVWXYZ234567ABCDEFGH";
            // The exit code of Register is not checked; the next lines check that the key text was
            // stored exactly as given under the LicenseKey value and that Display still finds no
            // usable licence.
            this.Run( "Register", key );

            string values = Directory.GetFiles( Path.Combine( this.profile, "home" ), "values.xml", SearchOption.AllDirectories ).Single();
            Assert.Equal( key, XDocument.Load( values ).Root.Elements( "value" ).Single( e => (string) e.Attribute( "name" ) == "LicenseKey" ).Value );
            Assert.Equal( "Cannot initialize the license manager.", this.Run( "Display" ) );
        }
    }
}
