/*
 * Starts the license wizard by returning one action page that holds this process, and the Branch
 * methods then switch the controller to a follow-up flow. Every branch except the no-license one
 * builds a RegisterLicenseProcess for one flow and passes it the same manager, customizations and
 * completed-page flag. The no-license branch ends the sequence instead.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;
using System.Threading.Tasks;

namespace PostSharp.Settings.Licensing {
	[Immutable]
	public class LicenseProcess : IWizardProcess {
		private readonly ILicenseRegistrationManager licenseManager;
		private readonly bool includeCompletedPage;
		private readonly LicenseRegistrationProcessCustomizations customizations;

		/// <summary>
		/// No argument is checked for null; each is handed unchanged to every
		/// RegisterLicenseProcess created here.
		/// </summary>
		public LicenseProcess( ILicenseRegistrationManager licenseManager, LicenseRegistrationProcessCustomizations customizations, bool includeCompletedPage ) {
			this.licenseManager = licenseManager;
			this.customizations = customizations;
			this.includeCompletedPage = includeCompletedPage;
		}

		/// <summary>
		/// The page gets this instance so it can reach the properties and Branch methods below.
		/// </summary>
		public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
			=> Task.FromResult<IWizardPart[]>( [
				new LicenseActionPage( controller, this )
			] );

		public async Task BranchToRegisterLicenseKeyAsync( IWizardController controller )
			=> await controller.BranchAsync( await new RegisterLicenseProcess( this.licenseManager, LicenseProcessFlow.RegisterLicenseKey, this.customizations, this.includeCompletedPage ).GetPartsAsync( controller ) );

		public async Task BranchToRegisterLicenseServerAsync( IWizardController controller )
			=> await controller.BranchAsync( await new RegisterLicenseProcess( this.licenseManager, LicenseProcessFlow.RegisterLicenseServer, this.customizations, this.includeCompletedPage ).GetPartsAsync( controller ) );

		/// <summary>
		/// Unlike the key and server branches, this one and the trial branch give BranchAsync the
		/// result of ToWizardPartAsync, not GetPartsAsync.
		/// </summary>
		public async Task BranchToRegisterFreeEditionAsync( IWizardController controller )
			=> await controller.BranchAsync( await new RegisterLicenseProcess( this.licenseManager, LicenseProcessFlow.RegisterFreeEdition, this.customizations, this.includeCompletedPage ).ToWizardPartAsync( controller ) );

		public async Task BranchToCreateUltimateLicenseAsync( IWizardController controller )
			=> await controller.BranchAsync( await new RegisterLicenseProcess( this.licenseManager, LicenseProcessFlow.StartTrial, this.customizations, this.includeCompletedPage ).ToWizardPartAsync( controller ) );

		public async Task BranchToNoLicenseAsync( IWizardController controller )
			=> await controller.EndSequenceAsync();

		/// <summary>
		/// True for any status other than Closed.
		/// </summary>
		public bool CanStartEvaluation => this.licenseManager.GetEvaluationPeriodStatus() != AbstractEvaluationPeriodStatus.Closed;

		public bool CanRegisterLicenseServer => this.licenseManager.SupportsLicenseServer;

		public ILicenseRegistrationResources Resources => this.licenseManager.Resources;
	}
}
