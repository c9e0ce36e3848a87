/*
 * Wizard process with one action page for installing the tools; choosing Install hands the
 * controller a branch made of a manual download page. Both constructor flags stay fixed for the
 * object's lifetime: disableBackButton goes to the action page, isFinal to the download page.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Vsx;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings
{
    [Immutable]
    public class InstallToolsProcess : IWizardProcess
    {
        private readonly bool disableBackButton;
        private readonly bool isFinal;

        public InstallToolsProcess(bool disableBackButton, bool isFinal)
        {
            this.disableBackButton = disableBackButton;
            this.isFinal = isFinal;
        }

        public IWizardPart[] GetParts(IWizardController controller)
        {
            return new IWizardPart[] {new InstallToolsActionPage(controller, this, this.disableBackButton)};
        }

        public void BranchToInstallVsx(IWizardController controller)
        {
            controller.Branch(new IWizardPart[] { new ManualDownloadPage(controller, this.isFinal) });
        }
    }
}
