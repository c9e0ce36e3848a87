/*
 * Builds the setup wizard's page list from sub-processes chosen when the object is constructed.
 * The constructor queues a license step only when the deployment is not OEM and no user registry
 * license exists, then always queues the Visual Studio tools step. GetPartsAsync returns a welcome
 * page, then one part per queued process in order. It ends with a completion page unless the tools
 * step reports missing prerequisites or no Visual Studio installation.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Vsx;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
    [Immutable]
    public class SetupProcess : IWizardProcess
    {
        /// <summary>
        /// The collection is a child of this object, but its items are held as references rather
        /// than owned children.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private readonly AdvisableCollection<IWizardProcess> processes;

        /// <summary>
        /// This same instance is also added to processes; the separate field lets GetPartsAsync
        /// read its flags when deciding on the finish page.
        /// </summary>
        [Reference]
        private readonly WpfVsxProcess vsxProcess;

        public bool IsEmpty
        {
            get { return this.processes.Count == 0; }
        }
        public SetupProcess()
        {
            this.processes = new AdvisableCollection<IWizardProcess>();

            this.vsxProcess = new WpfVsxProcess();
            // The license step is added before the tools step, so its page comes first in the
            // wizard.
            if ( !UserSettings.IsOemDeployment && !LicensingRegistryHelper.HasUserRegistryLicense() )
            {
                TraceUtility.TraceInformation( "Adding LicenseProcess" );
                this.processes.Add( new LicenseProcess( false ) );
            }

            TraceUtility.TraceInformation( "Adding WpfVsxProcess" );
            this.processes.Add( this.vsxProcess );
        }

        public async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            // Welcome page
            WelcomePage welcomePage = new WelcomePage( controller );
            parts.Add( welcomePage );

            if ( this.processes.Count > 0 )
            {
                // Each part is awaited before the next is requested, so the pages keep the
                // collection's order.
                foreach ( IWizardProcess process in this.processes )
                    parts.Add( await process.ToWizardPartAsync( controller ) );
            }
            else
            {
                // nothing to setup
                string message = "PostSharp Tools for Visual Studio is already installed and up to date. ";

                parts.Add(new MessagePage(controller, message, SystemIcons.Warning, false, true, true)
                {
                    Caption = "PostSharp Visual Studio Tools",
                    Label = "PostSharp Tools"
                });
            }

            // Finish page
            if ( !this.vsxProcess.ArePrerequisitesMissing && !this.vsxProcess.WarnThatNoVsInstallationExists )
            {
                // The completion page is left out when either tools flag is set.
                parts.Add(
                    new MessagePage(
                        controller, "PostSharp is ready for use on your system.", null, true, false, false )
                        {
                            Caption = "The installation has completed.",
                            Label = "Completed"
                        } );
            }

            return parts.ToArray();
        }
    }
}
