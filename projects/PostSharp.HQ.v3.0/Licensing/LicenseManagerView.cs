using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.HQ.Licensing
{
    // The list of registered licences that the licence process and its views show; no part has it for this line
    // (095's and 119's are on other licence managers and wizards): written from its callers (LicenseProcess,
    // LicenseView, which refreshes it after removing a licence), on the settings' licence manager, as 095's lists
    // them (anonymous licences are not shown).
    public sealed class LicenseManagerView
    {
        private static readonly Lazy<LicenseManagerView> instance = new Lazy<LicenseManagerView>( () => new LicenseManagerView() );

        private LicenseManagerView()
        {
            this.Update();
        }

        public static LicenseManagerView GetInstance() => instance.Value;

        public IReadOnlyList<LicenseView> Licenses { get; private set; }

        public void Update()
        {
            SettingsLicenseManager licenseManager = new SettingsLicenseManager( false );
            licenseManager.LoadUserLicenses();

            this.Licenses = licenseManager.UserLicenses
                                          .Where( license => license.IsLicenseServerUrl || license.License == null || license.License.LicenseType != LicenseType.Anonymous )
                                          .Select( license => new LicenseView( license, this ) )
                                          .ToList();
        }
    }
}
