using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.PostSharpIL;
using Xunit;
using EngineUserSettings = PostSharp.Sdk.User.UserSettings;
using ReportingAction = PostSharp.Sdk.User.ReportingAction;

namespace PostSharp.Settings.UI.Tests
{
    // The view models and processes of the settings windows, driven as the windows drive them, on the services that
    // the program's module initializer sets (the test host's registry is under the HOME of test.runsettings).
    public class SettingsViewModelTests
    {
        static SettingsViewModelTests()
        {
            SettingsServices.Instance = new PostSharpSettingsServices();
        }

        // The licence page with no licence, then after a made-up key: the key does not parse, the registration process
        // refuses it, and the page still shows no licence. A licence server registered as the command line registers it
        // is listed (the page reads the licences through the compiler's licence manager).
        [Fact]
        public void TheLicensePageRefusesAMadeUpKey()
        {
            var view = new LicenseManagerView( new DependencyObject(), LicenseRegistrationProcessCustomizations.Empty );
            view.Update();
            Assert.Equal( "You haven't registered any license key.", view.IntroductionText );
            Assert.Equal( "Add a PostSharp license", view.Actions.Single().Title );

            ILicenseRegistrationManager manager = SettingsServices.Instance.LicenseManager.RegistrationManagers.Single();
            var process = new RegisterLicenseProcess( manager, LicenseProcessFlow.RegisterLicenseKey, LicenseRegistrationProcessCustomizations.Empty, true )
            {
                LicenseKey = "1234-AAAABBBBCCCCDDDDEEEEFFFFGGGG"
            };

            Assert.False( process.IsLicenseKeyValid );
            Assert.False( process.TryRegister() );
            Assert.NotNull( process.ErrorMessage );

            view.Update();
            Assert.Empty( view.Licenses );
            Assert.Equal( "You haven't registered any license key.", view.IntroductionText );

            const string server = "http://127.0.0.1:9/license-server";
            Assert.True( LicenseRegistrationHelper.RegisterLicense( server, false ) );
            try
            {
                view.Update();
                Assert.Equal( "License Server Subscription", view.Licenses.Single().Title );
                Assert.Contains( new KeyValuePair<string, string>( "URL", server ), view.Licenses.Single().Items );
            }
            finally
            {
                LicenseRegistrationHelper.UnregisterLicense( server );
            }
        }

        // The choice of the CEIP check box of the licence agreement (On / Off) and of the telemetry page (Auto / Never)
        // is written to the user settings that the compiler and the command line read, and announced to the page.
        [Fact]
        public void TheCeipChoiceIsWrittenToTheSettings()
        {
            IUserSettings settings = SettingsServices.Instance.UserSettings;
            string changed = null;
            ((INotifyPropertyChanged) settings).PropertyChanged += ( _, e ) => changed = e.PropertyName;

            settings.UsageReportingAction = AbstractReportingAction.On;
            Assert.Equal( ReportingAction.Yes, EngineUserSettings.UsageReportingAction );
            Assert.Equal( nameof(IUserSettings.UsageReportingAction), changed );

            settings.UsageReportingAction = AbstractReportingAction.Never;
            Assert.Equal( ReportingAction.No, EngineUserSettings.UsageReportingAction );
            Assert.Equal( AbstractReportingAction.Off, settings.UsageReportingAction );
        }
    }
}
