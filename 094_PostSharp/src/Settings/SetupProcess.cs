/*
 * Builds the ordered list of wizard pages for a setup or settings run. The constructor decides
 * which sub-processes are needed: a license step unless this is an OEM deployment or the user
 * registry already holds a license, then the Visual Studio tools step if it reports itself
 * required. GetParts turns those sub-processes into pages, in the order they were added. In setup
 * mode it also adds a welcome page first and a completion page last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PostSharp.Sdk.Diagnostics;
using PostSharp.Sdk.User;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Wizard;
using System.Drawing;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Settings.Vsx;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.Settings
{
    [Immutable]
    public class SetupProcess : IWizardProcess
    {
        /// <summary>
        /// When true, GetParts frames the pages with welcome and completion pages, and the flag is
        /// also passed to the Visual Studio tools process.
        /// </summary>
        private readonly bool isSetup;

        /// <summary>
        /// Sub-processes collected by the constructor, kept as references rather than owned
        /// children; their order becomes the page order.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        AdvisableCollection<IWizardProcess> processes;

        /// <summary>
        /// True when the constructor found neither a license step nor a Visual Studio tools step to
        /// run.
        /// </summary>
        public bool IsEmpty
        {
            get { return processes.Count == 0; }
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            if ( this.isSetup )
            {
                WelcomePage welcomePage = new WelcomePage( controller );
                parts.Add( welcomePage );
            }

            // With isSetup false and no processes, nothing is added at all and GetParts returns an
            // empty array.
            if ( processes.Count > 0 )
            {
                parts.AddRange(
                    this.processes.Select( process => process.ToWizardPart( controller ) ).ToList() );
            }
            else if(this.isSetup)
            {
                string message = "PostSharp Tools for Visual Studio is already installed and up to date. ";

                parts.Add(
                    new MessagePage( controller, message, SystemIcons.Warning, false, true, true )
                        {
                            Caption = "PostSharp Visual Studio Tools",
                            Label = "PostSharp Tools"
                        } );
            }


            if ( this.isSetup )
            {
                parts.Add(
                    new MessagePage(
                        controller,
                        "PostSharp is ready for use on your system.",
                        null,
                        completionPage: true )
                        {
                            Caption = "The installation has completed.",
                            Label = "Completed"
                        } );
            }

            return parts.ToArray();
        }

        protected SetupProcess(string vsVersion, bool isSetup)
        {
            this.processes = new AdvisableCollection<IWizardProcess>();

            this.isSetup = isSetup;

            WpfVsxProcess vsxProcess = new WpfVsxProcess( vsVersion, isSetup );

            // This check runs first, so the license page always comes before the Visual Studio
            // tools page.
            if ( !UserSettings.IsOemDeployment && !PostSharp.Sdk.Extensibility.Licensing.Helpers.LicensingRegistryHelper.HasUserRegistryLicense() )
            {
                TraceUtility.TraceInformation( "Adding LicenseProcess" );
                this.processes.Add( new LicenseProcess( false ) );
            }

            // The tools process is always built so that it can report IsRequired, but it is added
            // only when that check is true.
            if ( vsxProcess.IsRequired )
            {
                TraceUtility.TraceInformation( "Adding WpfVsxProcess" );
                this.processes.Add( vsxProcess );
            }
        }
    }
}
