using System.Linq;
using System.Threading;
using PostSharp.HQ.Licensing;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using Xunit;

namespace PostSharp.HQ.Tests
{
    // The 3.x HQ's licence list removes a licence through its unregistration task (in a progress wizard); the task
    // is run here as the wizard runs it, on a licence server registered for the current user.
    public class UnregisterLicenseTaskTests
    {
        [Fact]
        public void TheTaskUnregistersTheLicenseItIsGiven()
        {
            const string server = "http://license-server.example/licenses";
            Assert.True( LicenseRegistrationHelper.RegisterLicense( server, false ) );

            SettingsLicenseManager licenseManager = new SettingsLicenseManager( false );
            licenseManager.LoadUserLicenses();
            LicenseConfiguration registered = licenseManager.UserLicenses.Single( l => l.LicenseString == server );

            var task = new UnregisterLicenseTask( registered );
            Assert.Equal( "Uninstall license server url '" + server + "'.", task.Caption );
            task.Execute( null, CancellationToken.None ).Wait();

            licenseManager.LoadUserLicenses();
            Assert.DoesNotContain( licenseManager.UserLicenses, l => l.LicenseString == server );
        }
    }
}
