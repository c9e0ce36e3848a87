/*
 * Runs the licensing wizard. It shows one license action page and then either branches into a
 * registration flow or ends the sequence. The two flags set in the constructor are passed
 * unchanged to every RegisterLicenseProcess it creates. Ending without a license can first open a
 * welcome web page.
 */
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.CommonTasks;
using PostSharp.Settings.Licensing.View.Wizard;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Patterns.Model;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    internal class LicenseProcess : IWizardProcess
    {
        private readonly bool includeCompletedPage;

        /// <summary>
        /// Also decides whether BranchToNoLicenseAsync may open the welcome web page.
        /// </summary>
        private readonly bool thenShowNuGetWelcomePage;

        public LicenseProcess( bool includeCompletedPage, bool thenShowNuGetWelcomePage = false )
        {
            this.includeCompletedPage = includeCompletedPage;
            this.thenShowNuGetWelcomePage = thenShowNuGetWelcomePage;
        }

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            // The page gets both the controller and this process. The part list is already
            // complete, so it is wrapped in a completed task.
            return Task.FromResult(new IWizardPart[] { new LicenseActionPage(controller, this) });
        }

        public async Task BranchToRegisterLicenseAsync( IWizardController controller)
        {
            // The inner await builds the registration wizard part first, and only then does the
            // controller branch to it.
            await
                controller.BranchAsync(
                    await
                        new RegisterLicenseProcess(LicenseProcessFlow.EnterKey, this.includeCompletedPage,
                            this.thenShowNuGetWelcomePage).ToWizardPartAsync(controller));
        }

        public async Task BranchToCreateEssentialsLicenseAsync( IWizardController controller)
        {
            await
                controller.BranchAsync(
                    await
                        new RegisterLicenseProcess(LicenseProcessFlow.StartEssentials, this.includeCompletedPage,
                            this.thenShowNuGetWelcomePage).ToWizardPartAsync(controller));
        }

        /// <summary>
        /// The Ultimate option uses the StartTrial flow; there is no separate flow value for it.
        /// </summary>
        public async Task BranchToCreateUltimateLicenseAsync(IWizardController controller)
        {
            await
                controller.BranchAsync(
                    await
                        new RegisterLicenseProcess(LicenseProcessFlow.StartTrial,
                            this.includeCompletedPage, this.thenShowNuGetWelcomePage).ToWizardPartAsync(controller));
        }

        public async Task BranchToNoLicenseAsync( IWizardController controller)
        {
            // The page opens only if the flag is set and neither the NuGet nor the VSX welcome
            // page has been displayed before.
            if (!UserSettings.NuGetWelcomePageDisplayed && !UserSettings.VsxWelcomePageDisplayed && this.thenShowNuGetWelcomePage)
            {
                // Uses the application-closing token, so this wait can be cancelled when the
                // application shuts down.
                await new OpenWelcomeWebPageTask().ExecuteAsync(PostSharpEnvironment.ApplicationClosingCancellation.Token);
            }

            // The sequence ends in every case, after any welcome page task has finished.
            await controller.EndSequenceAsync();
        }

        public bool CanStartEvaluation
        {
            get
            {
                // True for every evaluation status except Unavailable.
                return LicenseRegistrationHelper.GetEvaluationPeriodStatus() != EvaluationPeriodStatus.Unavailable;
            }
        }
    }
}
