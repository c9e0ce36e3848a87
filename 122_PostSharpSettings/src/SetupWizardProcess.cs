/*
 * Builds the ordered list of setup-wizard parts from two flags fixed at construction: an optional
 * licensing part, an optional tools page, then a completion message page that is always added
 * last. The class holds no other state, so each GetPartsAsync call builds new parts for the given
 * controller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings
{
    [PostSharp.Patterns.Threading.Immutable]
    public class SetupWizardProcess : Wizard.IWizardProcess
    {
        private readonly bool displayLicenseActionPage;
        private readonly bool displayToolsActionPage;

        public SetupWizardProcess( bool displayLicenseActionPage, bool displayToolsActionPage )
        {
            this.displayLicenseActionPage = displayLicenseActionPage;
            this.displayToolsActionPage = displayToolsActionPage;
        }

        public async Task<Wizard.IWizardPart[]> GetPartsAsync( Wizard.IWizardController controller )
        {
            var parts = new List<Wizard.IWizardPart>();

            if ( this.displayLicenseActionPage )
            {
                // Single throws unless exactly one registration manager exists, so the license
                // part needs exactly that count.
                var licenseManager = SettingsServices.Instance.LicenseManager.RegistrationManagers.Single();
                var licenseProcess = new Settings.Licensing.LicenseProcess(
                    licenseManager,
                    Licensing.LicenseRegistrationProcessCustomizations.Empty,
                    false );
                parts.Add( await licenseProcess.ToWizardPartAsync( controller ) );
            }

            if ( this.displayToolsActionPage )
            {
                parts.Add( new ToolsActionPage( controller, this ) );
            }

            parts.Add(
                new Wizard.Progress.MessagePage( controller, "PostSharp is ready for use on your system.", null, true )
                {
                    Caption = "The setup has completed.",
                    Label = "Completed",
                } );

            // Example: with both flags false the array holds only the completion page; with both
            // true it holds three parts, ordered license, tools, completion.
            return parts.ToArray();
        }
    }
}
