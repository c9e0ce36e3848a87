using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    // The licence registration process of the 2026 settings programs and what it needs, which no part declares
    // (094/095 hold older processes, on another licence manager): written from its callers (119's licence process,
    // licence pages and licence-agreement control) and from the registration manager's contract.

    /// <summary>
    /// What the licence action page offers: enter a key, name a licence server, use the free edition, start the trial.
    /// </summary>
    public enum LicenseProcessFlow
    {
        RegisterLicenseKey,
        RegisterLicenseServer,
        RegisterFreeEdition,
        StartTrial
    }

    /// <summary>
    /// Pages that a product family adds to the free-edition registration.
    /// </summary>
    public interface ILicenseRegistrationProcessCustomization
    {
        ProductFamily ProductFamily { get; }

        void AddFreeEditionLicensePages( List<IWizardPart> parts, IWizardController controller, RegisterLicenseProcess registerLicenseProcess );
    }

    /// <summary>
    /// Registers a licence with a product family's registration manager: the pages of the chosen
    /// <see cref="LicenseProcessFlow"/>, then, once the user accepted the licence agreement, the registration itself,
    /// which the manager refuses for a key that does not parse, is for another product or does not validate.
    /// </summary>
    [NotifyPropertyChanged]
    public class RegisterLicenseProcess : IWizardProcess
    {
        private readonly LicenseRegistrationProcessCustomizations customizations;
        private readonly bool includeCompletedPage;
        private string licenseKey;

        public RegisterLicenseProcess( ILicenseRegistrationManager licenseManager, LicenseProcessFlow flow,
                                       LicenseRegistrationProcessCustomizations customizations, bool includeCompletedPage )
        {
            this.LicenseManager = licenseManager;
            this.Flow = flow;
            this.customizations = customizations;
            this.includeCompletedPage = includeCompletedPage;

            switch ( flow )
            {
                case LicenseProcessFlow.RegisterFreeEdition:
                    this.License = licenseManager.CreateFreeLicensePrototype();
                    break;

                case LicenseProcessFlow.StartTrial:
                    this.License = licenseManager.CreateEvaluationLicensePrototype();
                    break;
            }
        }

        public ILicenseRegistrationManager LicenseManager { get; }

        public LicenseProcessFlow Flow { get; }

        /// <summary>The licence to register: parsed from <see cref="LicenseKey"/>, or the prototype of the flow.</summary>
        public ILicense License { get; set; }

        /// <summary>The key the user entered; setting it parses it into <see cref="License"/>.</summary>
        public string LicenseKey
        {
            get => this.licenseKey;
            set
            {
                this.licenseKey = value;
                this.License = !string.IsNullOrWhiteSpace( value ) && this.LicenseManager.TryParse( value.Trim(), out ILicense license ) ? license : null;
            }
        }

        public bool IsLicenseKeyValid => this.License != null;

        public bool IsAuditRequired => this.License?.IsAudited ?? false;

        public string LicenseServerUrl { get; set; }

        public string LastTestedLicenseServer { get; private set; }

        /// <summary>The error of the last registration, shown by the error page.</summary>
        public string ErrorMessage { get; private set; }

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();

            switch ( this.Flow )
            {
                case LicenseProcessFlow.RegisterLicenseKey:
                    parts.Add( new EnterLicenseKeyPage( controller, this ) );
                    parts.Add( new ConsentPage( controller, this ) );
                    break;

                case LicenseProcessFlow.RegisterLicenseServer:
                    // 119's licence-server page applies the [Log] aspect, which comes with the weaving (see the README).
                    throw new NotSupportedException( "The license-server page is not part of this build." );

                case LicenseProcessFlow.RegisterFreeEdition:
                    parts.Add( new ConsentPage( controller, this ) );
                    this.customizations.GetCustomization( this.LicenseManager.ProductFamily ).AddFreeEditionLicensePages( parts, controller, this );
                    break;

                case LicenseProcessFlow.StartTrial:
                    parts.Add( new EvaluationRegistrationPage( controller, this ) );
                    break;
            }

            return Task.FromResult( parts.ToArray() );
        }

        /// <summary>Tests <see cref="LicenseServerUrl"/>; on success, <see cref="License"/> is the server's licence.</summary>
        public bool TestLicenseServer( out string errorMessage )
        {
            this.LastTestedLicenseServer = this.LicenseServerUrl;

            if ( !this.LicenseManager.IsLicenseServerUrl( this.LicenseServerUrl, out errorMessage ) )
            {
                return false;
            }

            if ( !this.LicenseManager.TestLicenseServer( this.LicenseServerUrl, out errorMessage, out ILicense license ) )
            {
                return false;
            }

            this.License = license;
            return true;
        }

        /// <summary>
        /// Registers the licence (or the licence server); <c>false</c> with <see cref="ErrorMessage"/> when the
        /// registration manager refuses it.
        /// </summary>
        public bool TryRegister()
        {
            bool success;
            string errorMessage;

            if ( this.Flow == LicenseProcessFlow.RegisterLicenseServer )
            {
                success = this.LicenseManager.TryRegisterLicenseServer( this.LicenseServerUrl, out errorMessage, out _ );
            }
            else if ( this.License == null )
            {
                success = false;
                errorMessage = "The license key is invalid.";
            }
            else if ( !this.LicenseManager.CanInstallLicense( this.License ) )
            {
                success = false;
                errorMessage = $"This license key is for a different product than {this.LicenseManager.Resources.ProductFamilyName}.";
            }
            else if ( !this.License.IsPrototype && !this.License.Validate( out errorMessage ) )
            {
                success = false;
            }
            else
            {
                success = this.LicenseManager.TryRegisterLicense( this.License, out errorMessage, out _ );
            }

            this.ErrorMessage = success ? null : errorMessage;
            return success;
        }

        /// <summary>Called by the pages once the user accepted the licence agreement: registers, then shows how it went.</summary>
        public async Task OnLicenseAgreedAsync( IWizardController controller )
        {
            if ( !this.TryRegister() )
            {
                await controller.BranchAsync( new LicenseErrorPage( controller, this.ErrorMessage ) );
            }
            else if ( this.includeCompletedPage )
            {
                LicenseCompletedPageViewModel.Instance.Update( this.License );
                await controller.BranchAsync( new LicenseCompletedPage( controller ) );
            }
            else
            {
                await controller.CloseAsync( true );
            }
        }
    }
}
