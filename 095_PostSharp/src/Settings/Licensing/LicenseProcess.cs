/*
 * Drives the license step of a wizard: GetParts yields one LicenseActionPage, which is given this
 * process. Each BranchTo method starts a RegisterLicenseProcess for one LicenseProcessFlow and
 * hands it to the controller as a branch, carrying the includeCompletedPage flag set at
 * construction. CanStartEvaluation reports the evaluation period status, and LicenseManagerView
 * exposes the license manager view.
 */
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Wizard;
using PostSharp.Extensibility;
using PostSharp.Settings.Licensing.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    internal class LicenseProcess : IWizardProcess
    {
        /// <summary>
        /// Set only in the constructor and passed unchanged to every RegisterLicenseProcess that
        /// the branch methods create.
        /// </summary>
        private readonly bool includeCompletedPage;

        public LicenseProcess( bool includeCompletedPage )
        {
            this.includeCompletedPage = includeCompletedPage;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            // The process has a single part, the action page, which receives the controller and
            // this process.
            return new IWizardPart[] {
                new LicenseActionPage(controller, this)
            };
        }

        /// <summary>
        /// Checks wether the evaluation period can start.
        /// </summary>
        public bool CanStartEvaluation
        {
            // True for any evaluation status except Rejected.
            get { return LicenseRegistrationHelper.GetEvaluationPeriodStatus() !=  EvaluationPeriodStatus.Rejected; }
        }
        

        public void BranchToEvaluation(IWizardController controller)
        {
            // The BranchTo methods differ only in the LicenseProcessFlow they pass; the new
            // process is wrapped as a wizard part before Branch is called.
            controller.Branch(
                new RegisterLicenseProcess(LicenseProcessFlow.StartEvaluationPeriod, this.includeCompletedPage)
                    .ToWizardPart(controller)
            );

        }

        public void BranchToRegisterLicense(IWizardController controller)
        {
            controller.Branch(
                new RegisterLicenseProcess(LicenseProcessFlow.RegisterLicense, this.includeCompletedPage)
                    .ToWizardPart(controller)
            );

        }

        public void BranchToRegisterAnonymousLicense( IWizardController controller )
        {
            controller.Branch(
                new RegisterLicenseProcess( LicenseProcessFlow.RegisterAnonymousLicense, this.includeCompletedPage )
                    .ToWizardPart( controller )
            );
        }

        public void BranchToRegisterExpress( IWizardController controller )
        {
            controller.Branch(
                new RegisterLicenseProcess(LicenseProcessFlow.RegisterExpressLicense, this.includeCompletedPage)
                    .ToWizardPart(controller)
            );
        }

        /// <summary>
        /// Excluded from automatic change notification; each read returns
        /// LicenseManagerView.GetInstance().
        /// </summary>
        [IgnoreAutoChangeNotification]
        public LicenseManagerView LicenseManagerView
        {
            get { return LicenseManagerView.GetInstance(); }
        }
    }
}
