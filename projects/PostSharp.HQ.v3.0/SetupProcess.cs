using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.HQ.Licensing;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.HQ
{
    // What /sfxsetup runs after the self-extracting installer. No part has it for this line's synchronous wizard
    // (034's, 094's and 095's stand on the settings' wizard, their Visual Studio extension process and welcome page,
    // which 105 does not hold): written from its caller in 094's shape: the licence process when the user has no
    // licence registered, then, in a setup, the page that says the installation has completed. The Visual Studio
    // version is that of the extension step, for which this line's parts hold no process.
    public class SetupProcess : IWizardProcess
    {
        private readonly bool isSetup;
        private readonly ImmutableArray<IWizardProcess> processes;

        public SetupProcess( string vsVersion, bool isSetup )
        {
            this.isSetup = isSetup;

            List<IWizardProcess> processes = new List<IWizardProcess>();

            if ( !HasUserRegistryLicense() )
            {
                TraceUtility.TraceInformation( "Adding LicenseProcess" );
                processes.Add( new LicenseProcess( false ) );
            }

            this.processes = processes.ToImmutableArray();
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            foreach ( IWizardProcess process in this.processes )
            {
                parts.Add( process.ToWizardPart( controller ) );
            }

            if ( this.isSetup )
            {
                parts.Add( new MessagePage( controller, "Completed", "PostSharp is ready for use on your system." )
                           {
                               Caption = "The installation has completed."
                           } );
            }

            return parts.ToArray();
        }

        // Whether a licence key or server is registered for the current user (the values of the LicenseKeys key that
        // the registration helper writes).
        private static bool HasUserRegistryLicense()
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, false, "LicenseKeys" ) )
            {
                return key != null && key.GetValueNames().Length > 0;
            }
        }
    }
}
