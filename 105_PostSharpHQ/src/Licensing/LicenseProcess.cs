/*
 * Serves as the licensing wizard's entry process, supplying one action page that calls back into
 * this object to branch into a RegisterLicenseProcess with one of four flows. The
 * includeCompletedPage flag given at construction is passed unchanged to every branched process.
 */
#pragma warning disable
using PostSharp.Patterns.Threading;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Compiler.Settings.Composition;
using PostSharp.Constraints;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.HQ.Licensing;

 
namespace PostSharp.HQ.Licensing
{
    [Immutable]
    class LicenseProcess : IWizardProcess
    {
        /// <summary>
        /// Fixed at construction and forwarded to each RegisterLicenseProcess the Branch methods
        /// create.
        /// </summary>
        private readonly bool includeCompletedPage;

        public LicenseProcess(bool includeCompletedPage)
        {
            this.includeCompletedPage = includeCompletedPage;
        }

        /// <summary>
        /// The page gets this instance so its choices can call the Branch methods below.
        /// </summary>
        public IWizardPart[] GetParts(IWizardController controller)
        {
            return new IWizardPart[]
            {
                new LicenseActionPage(controller, this)
            };
        }


        public bool CanStartEvaluation
        {
            // Evaluation is offered for any period status other than Closed.
            get { return EvaluationLicenseHelper.GetEvaluationPeriodStatus() != Sdk.Extensibility.Licensing.EvaluationPeriodStatus.Closed; }
        }

        public void BranchToEvaluation( IWizardController controller)
        {
            // The Branch methods differ only in the flow passed; each wraps the new process as a
            // wizard part for the controller.
            controller.Branch(new RegisterLicenseProcess(LicenseProcessFlow.StartEvaluationPeriod, this.includeCompletedPage).ToWizardPart(controller));
        }

        public void BranchToRegisterLicense(IWizardController controller)
        {
            controller.Branch(new RegisterLicenseProcess(LicenseProcessFlow.RegisterLicense, this.includeCompletedPage).ToWizardPart(controller));
        }

        public void BranchToRegisterAnonymousLicense(IWizardController controller)
        {
            controller.Branch(new RegisterLicenseProcess(LicenseProcessFlow.RegisterAnonymousLicense, this.includeCompletedPage).ToWizardPart(controller));
        }

        public void BranchToRegisterExpress(IWizardController controller)
        {
            controller.Branch(new RegisterLicenseProcess(LicenseProcessFlow.RegisterExpressLicense, this.includeCompletedPage).ToWizardPart(controller));
        }

        /// <summary>
        /// Returns the shared instance from GetInstance rather than state held here.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public LicenseManagerView LicenseManagerView
        {
            get { return LicenseManagerView.GetInstance(); }
        }
    }
}
