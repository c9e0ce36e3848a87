/*
 * Defines a wizard process made of one action page. Its two flags are fixed at construction: the
 * back-button flag goes to the action page, and the final flag goes to the download page it
 * branches to.
 */
using PostSharp.HQ.Vsx;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ
{
    [Immutable]
    public class InstallToolsProcess : IWizardProcess
    {
        private readonly bool disableBackButton;
        private readonly bool isFinal;

        public InstallToolsProcess( bool disableBackButton, bool isFinal )
        {
            this.disableBackButton = disableBackButton;
            this.isFinal = isFinal;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            // A new page is built on each call. It gets this instance so its install button can
            // call BranchToInstallVsx.
            return new IWizardPart[]
            {
                new InstallToolsActionPage( controller, this, this.disableBackButton )
            };
        }

        /// <summary>
        /// Opens a page explaining to the user how to manually install tools.
        /// </summary>
        public void BranchToInstallVsx( IWizardController controller )
        {
            controller.Branch( new ManualDownloadPage( controller, this.isFinal ) );
        }
    }
}
