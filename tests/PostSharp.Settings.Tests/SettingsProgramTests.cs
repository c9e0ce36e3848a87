/*
 * Runs the settings program as a separate Mono process against a throwaway profile and checks its
 * output, exit code and effects. Each test instance gets a fresh temporary directory holding a
 * home directory and an emulated machine registry. Run points HOME, MONO_REGISTRY_PATH and TMPDIR
 * into it, and Dispose deletes it. The registry helpers read or write the values.xml files of
 * Mono's emulated registry, so the tests can seed settings and check what the program stored.
 * Upload tests serve a local HTTP listener on a free port, and the per-usage test writes audit
 * data in the program's binary format and reads the resulting package back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using PostSharp.Sdk.User.PerUsageLicensing;
using Xunit;

namespace PostSharp.Settings.Tests
{
    public class SettingsProgramTests : IDisposable
    {
        /// <summary>
        /// The settings key, used as a relative directory under both emulated hives.
        /// </summary>
        private const string settingsKey = "software/brinemex/postsharp 3";

        /// <summary>
        /// A GUID in the name keeps the profiles of different tests and runs apart.
        /// </summary>
        private readonly string profile = Path.Combine( Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString( "N" ) );

        private string Home => Path.Combine( this.profile, "home" );

        private string Machine => Path.Combine( this.profile, "machine" );

        /// <summary>
        /// The upload queue the program reads, under the home directory that Run passes as HOME.
        /// </summary>
        private string UploadQueue => Path.Combine( this.Home, ".local", "share", "PostSharp", "UploadQueue" );

        public SettingsProgramTests()
        {
            Directory.CreateDirectory( this.Home );
            Directory.CreateDirectory( this.Machine );
        }

        /// <summary>
        /// Runs after each test and removes the whole profile, including everything the program
        /// wrote there.
        /// </summary>
        public void Dispose() => Directory.Delete( this.profile, true );

        private int Run( out string output, params string[] args )
        {
            // The arguments are joined with spaces into one command line and split again by the
            // child, so a single string such as "/reset extra" arrives as two arguments.
            ProcessStartInfo startInfo = new ProcessStartInfo( "mono" )
            {
                Arguments = "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Settings.exe" ) + "\" " +
                            string.Join( " ", args ),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["HOME"] = this.Home;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = this.Machine;
            // With these three variables, the program's user registry, machine registry and
            // temporary files all land in the profile.
            startInfo.EnvironmentVariables["TMPDIR"] = this.profile;

            using ( Process process = Process.Start( startInfo ) )
            {
                // Standard output is read to the end before waiting for exit, so the child cannot
                // block on a full pipe.
                output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // The values of a key of Mono's emulated registry (a values.xml file per key).
        private static Dictionary<string, string> ReadKey( string hiveDirectory, string key )
        {
            string file = Path.Combine( hiveDirectory, key, "values.xml" );
            // A key with no file yet reads as empty, which lets tests assert that nothing was
            // written; ToDictionary throws if a value name repeats.
            return File.Exists( file )
                ? XDocument.Load( file ).Root.Elements( "value" ).ToDictionary( v => (string) v.Attribute( "name" ), v => v.Value )
                : new Dictionary<string, string>();
        }

        /// <summary>
        /// Read again at each access, so a check sees the file as the latest run left it.
        /// </summary>
        private Dictionary<string, string> UserSettings => ReadKey( Path.Combine( this.Home, ".mono", "registry", "CurrentUser" ), settingsKey );

        /// <summary>
        /// Licenses registered for all users are the values of the licensekeys subkey in the
        /// machine hive.
        /// </summary>
        private Dictionary<string, string> AllUsersLicenses => ReadKey( Path.Combine( this.Machine, "LocalMachine" ), settingsKey + "/licensekeys" );

        private void WriteUserSetting( string name, string value )
        {
            string directory = Path.Combine( this.Home, ".mono", "registry", "CurrentUser", settingsKey );
            Directory.CreateDirectory( directory );
            // Overwrites values.xml with this single string value, so any earlier values of the
            // key are dropped.
            new XElement( "values", new XElement( "value", new XAttribute( "name", name ), new XAttribute( "type", "string" ), value ) )
                .Save( Path.Combine( directory, "values.xml" ) );
        }

        /// <summary>
        /// Empty input, an unknown switch, a stray argument, a missing license key and an
        /// incomplete setup line each print the usage, exit with 0 and write no user setting.
        /// </summary>
        [Theory]
        [InlineData( "" )]
        [InlineData( "/unknown" )]
        [InlineData( "/reset extra" )]
        [InlineData( "/register-all" )]
        [InlineData( "/setup /license" )]
        public void WrongCommandLinePrintsTheUsage( string arguments )
        {
            Assert.Equal( 0, this.Run( out string output, arguments ) );
            Assert.Contains( "Usage:", output );
            Assert.Contains( "PostSharp.Settings.exe /register-all <license>", output );
            Assert.Empty( this.UserSettings );
        }

        [Fact]
        public void DisableThenResetSetTheReportingChoices()
        {
            Assert.Equal( 0, this.Run( out _, "/disable" ) );
            // The strings are compared as stored in values.xml; reset also stores an empty Email.
            Assert.Equal( "2", this.UserSettings["ErrorReportingAction"] );
            Assert.Equal( "2", this.UserSettings["UsageReportingAction"] );

            Assert.Equal( 0, this.Run( out _, "/reset" ) );
            Assert.Equal( "0", this.UserSettings["ErrorReportingAction"] );
            Assert.Equal( "0", this.UserSettings["UsageReportingAction"] );
            Assert.Equal( "", this.UserSettings["Email"] );
        }

        [Theory]
        [InlineData( "not-a-license" )]
        [InlineData( "123-AAAAAAAA" )]
        public void AKeyThatDoesNotVerifyIsNotRegistered( string key )
        {
            // A key that fails verification gives exit code 3, one error line and no entry in the
            // machine's license keys.
            Assert.Equal( 3, this.Run( out string output, "/register-all", key ) );
            Assert.Equal( "Error: cannot register license key " + key + ".", output );
            Assert.Empty( this.AllUsersLicenses );
        }

        [Fact]
        public void ALicenseServerIsRegisteredAndUnregisteredForAllUsers()
        {
            const string server = "http://127.0.0.1:9/license-server";

            // The server address is stored as the single all-users license value.
            Assert.Equal( 0, this.Run( out _, "/register-all", server ) );
            Assert.Equal( new[] { server }, this.AllUsersLicenses.Values );
            // The stamp that a running compiler process watches to reload the licences.
            Assert.True( this.UserSettings.ContainsKey( "LicensesChangedTime" ) );

            // Registering the same address again still leaves one entry.
            Assert.Equal( 0, this.Run( out _, "/register-all", server ) );
            Assert.Single( this.AllUsersLicenses );

            // Unregistering prints nothing on success.
            Assert.Equal( 0, this.Run( out string output, "/unregister-all", server ) );
            Assert.Equal( "", output );
            Assert.Empty( this.AllUsersLicenses );

            // A second unregister finds nothing and prints the error; its exit code is not
            // checked.
            this.Run( out output, "/unregister-all", server );
            Assert.Equal( "Error: cannot unregister license key " + server + ".", output );
        }

        [Fact]
        public void SetupSetsTheUsageReportingAndTheLicenseThenLooksForVisualStudio()
        {
            const string server = "http://127.0.0.1:9/license-server";

            // Each step of /setup prints a line. The output is split on newlines with blank
            // entries dropped and each line trimmed, so a carriage return does not matter.
            Assert.Equal( 0, this.Run( out string output, "/setup", "/license-all", server, "/ceip" ) );
            Assert.Equal( new[] { "Enabling CEIP", "Registering license " + server + " for all users.", "Detecting PostSharp Tools for Visual Studio..." },
                          output.Split( new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Select( l => l.Trim() ) );
            // /ceip stored the usage-reporting choice, and the license went into the machine hive
            // as with /register-all.
            Assert.Equal( "1", this.UserSettings["UsageReportingAction"] );
            Assert.Equal( new[] { server }, this.AllUsersLicenses.Values );
        }

        [Fact]
        public void SetupStopsAtALicenseThatDoesNotVerify()
        {
            // The failing license stops setup with exit code 3 before detection, yet the usage
            // choice, made without /ceip, is already stored.
            Assert.Equal( 3, this.Run( out string output, "/setup", "/license", "not-a-license" ) );
            Assert.EndsWith( "Error: cannot register license key not-a-license.", output );
            Assert.DoesNotContain( "Visual Studio", output );
            Assert.Equal( "2", this.UserSettings["UsageReportingAction"] );
        }

        [Fact]
        public void UploadSendsTheQueuedFilesAsOnePackage()
        {
            Directory.CreateDirectory( this.UploadQueue );
            File.WriteAllText( Path.Combine( this.UploadQueue, "Usage-0.log" ), "usage" );
            File.WriteAllText( Path.Combine( this.UploadQueue, "exception-1234.xml" ), "<exception/>" );

            // The same port goes into the user's UploadUrl setting, which the program reads
            // through the emulated registry.
            int port = FreePort();
            this.WriteUserSetting( "UploadUrl", "http://127.0.0.1:" + port + "/upload/" );

            using ( HttpListener listener = new HttpListener() )
            {
                // HttpListener prefixes must end with a slash, as the setting's address does.
                listener.Prefixes.Add( "http://127.0.0.1:" + port + "/upload/" );
                listener.Start();
                // GetContext blocks until one request arrives; the task answers 200 and hands back
                // the method, path and body.
                Task<(string Method, string Path, byte[] Body)> received = Task.Run( () =>
                {
                    HttpListenerContext context = listener.GetContext();
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo( body );
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                    return (context.Request.HttpMethod, context.Request.Url.AbsolutePath, body.ToArray());
                } );

                Assert.Equal( 0, this.Run( out _, "/upload" ) );
                // The wait bounds the test at 30 seconds if no request ever arrives.
                Assert.True( received.Wait( TimeSpan.FromSeconds( 30 ) ) );

                Assert.Equal( "PUT", received.Result.Method );
                Assert.EndsWith( ".psf", received.Result.Path );
                using ( ZipArchive package = new ZipArchive( new MemoryStream( received.Result.Body ) ) )
                {
                    // Ordinal order puts Usage-0.log first because upper-case U (0x55) sorts
                    // before lower-case e (0x65).
                    Assert.Equal( new[] { "Usage-0.log", "exception-1234.xml" }, package.Entries.Select( e => e.Name ).OrderBy( n => n, StringComparer.Ordinal ) );
                }
            }

            // After the 200 response the queue holds nothing, not even the package.
            Assert.Empty( Directory.GetFiles( this.UploadQueue ) );
        }

        [Fact]
        public void WithoutAnUploadAddressThePackageWaitsInTheQueue()
        {
            Directory.CreateDirectory( this.UploadQueue );
            File.WriteAllText( Path.Combine( this.UploadQueue, "Usage-0.log" ), "usage" );

            // No UploadUrl is set, yet the program exits with 0.
            Assert.Equal( 0, this.Run( out _, "/upload" ) );

            // The queued log has been packed into a single .psf file that stays in the queue for a
            // later upload.
            string package = Assert.Single( Directory.GetFiles( this.UploadQueue ) );
            Assert.EndsWith( ".psf", package );
        }

        [Fact]
        public void AServerThatRefusesLeavesThePackageInTheQueue()
        {
            Directory.CreateDirectory( this.UploadQueue );
            File.WriteAllText( Path.Combine( this.UploadQueue, "Usage-0.log" ), "usage" );
            // FreePort releases the port it found, so nothing listens there and the connection
            // fails.
            this.WriteUserSetting( "UploadUrl", "http://127.0.0.1:" + FreePort() + "/upload/" );

            // The failed send still exits with 0 and keeps the package.
            Assert.Equal( 0, this.Run( out _, "/upload" ) );

            Assert.EndsWith( ".psf", Assert.Single( Directory.GetFiles( this.UploadQueue ) ) );
        }

        // The per-usage data of the week that the compiler's audit wrote (one day in the week, one older) goes, read and
        // written again as one collection, into the package of /prepare-type-hashes; the working copy is deleted.
        [Fact]
        public void PrepareTypeHashesPacksTheWeeksPerUsageData()
        {
            string source = Path.Combine( this.profile, "data" );
            string target = Path.Combine( this.profile, "work" );
            // Both days' data allocate to license id 1234.
            var licenseIds = new LicenseIdSet( new PerUsageLicenseMapping() ).WithLicense( 1234 );

            // Writes one day's data where the audit keeps it, in a per-day directory named
            // year-month-day that holds build.psbin, and returns the data for comparison.
            PerUsageData WriteDay( DateTime day, int linesOfCode )
            {
                var data = new PerUsageData( new Dictionary<string, PerUsageTypeData> { ["Shop.Orders.OrderService"] = new PerUsageTypeData( linesOfCode, licenseIds ) },
                                             new HashSet<string> { "1234-LICENSE" }, day );
                string directory = Path.Combine( source, "PerUsageAudit", "v1", day.ToString( "yyyy-MM-dd" ) );
                Directory.CreateDirectory( directory );
                using ( var writer = new BinaryWriter( File.Create( Path.Combine( directory, "build.psbin" ) ) ) )
                {
                    data.Write( writer );
                }

                return data;
            }

            PerUsageData written = WriteDay( new DateTime( 2026, 12, 14, 0, 0, 0, DateTimeKind.Utc ), 42 );
            WriteDay( new DateTime( 2026, 12, 1, 0, 0, 0, DateTimeKind.Utc ), 7 );

            // The program gets a day, the audit data root and the target directory; by the checks
            // below, only the nearer of the two written days falls in that day's week.
            Assert.Equal( 0, this.Run( out _, "/prepare-type-hashes", "2026-12-16", source, target ) );

            // The target directory holds exactly one file, package.psf.
            Assert.Equal( new[] { "package.psf" }, Directory.GetFiles( target ).Select( Path.GetFileName ) );
            using ( ZipArchive package = ZipFile.OpenRead( Path.Combine( target, "package.psf" ) ) )
            using ( var reader = new BinaryReader( package.Entries.Single( e => e.Name == "type-hashes-2026-12-16.psbin" ).Open() ) )
            {
                // The entry read back holds a single day's data, so the older day was left out.
                PerUsageData read = PerUsageDataCollection.Read( reader ).DailyData.Single();
                Assert.Equal( written.Date, read.Date );
                Assert.Equal( new[] { "1234-LICENSE" }, read.UsedLicenses );
                var allocation = read.LicenseAllocations.Single();
                // The allocation key is compared with the written one instead of the type name, so
                // the check holds whatever form the key takes.
                Assert.Equal( written.LicenseAllocations.Keys.Single(), allocation.Key );
                // These are the kept day's 42 lines of code, not the older day's 7.
                Assert.Equal( 42, allocation.Value.LinesOfCode );
                Assert.Equal( new[] { 1234 }, allocation.Value.LicenseIds.GetLicenseIds() );
            }
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, which is read back and
            // then released.
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
