/*
 * Adapts the core licensing helpers and license types to the settings abstraction for license
 * registration. Incoming ILicense values are unwrapped to, or parsed into, a LicenseAdapter around
 * a core license, and core licenses coming back from the helpers are wrapped the same way. Most
 * operations delegate to LicenseRegistrationHelper, LicenseServerClient or the parent
 * PostSharpLicenseManager, whose UnderlyingManager serves the reported license and lease requests.
 * TryRegisterLicense is the central path: it turns evaluation and free prototypes into real
 * licenses, notifies audited licenses before and after storing them, and finally closes running
 * processes, reporting whether that must be finished by hand.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.PostSharpIL.Resources;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Settings.PostSharpIL
{
    internal class PostSharpLicenseRegistrationManager : ILicenseRegistrationManager
    {
        /// <summary>
        /// Kept as the concrete type because Reload and UnderlyingManager are needed, which
        /// ParentManager exposes only as ILicenseManager.
        /// </summary>
        private readonly PostSharpLicenseManager parent;

        public PostSharpLicenseRegistrationManager (PostSharpLicenseManager parent)
        {
            this.parent = parent;
            this.ParentManager = this.parent;
            this.Resources = new PostSharpLicenseRegistrationResources();
        }

        public ProductFamily ProductFamily => ProductFamily.PostSharp;

        public ILicenseManager ParentManager { get; }

        public bool SupportsLicenseServer => true;

        public BrandingResources Branding => PostSharpBranding.Instance;

        /// <summary>
        /// A prototype is accepted only if it is already a LicenseAdapter. Any other license is
        /// resolved to an adapter, re-parsing its LicenseString when needed, so an unparseable
        /// string gives false. Installation is allowed only for the six listed underlying product
        /// values.
        /// </summary>
        public bool CanInstallLicense(ILicense license)
        {
            if ( license.IsPrototype && !(license is LicenseAdapter) )
            {
                return false;
            }

            if ( !this.TryGetLicenseAdapter( license, out var adapter) )
            {
                return false;
            }

            return adapter.Underlying.Product is LicensedProduct.Il or LicensedProduct.All or LicensedProduct.Threading or LicensedProduct.Caching or
            LicensedProduct.Model or LicensedProduct.Serialization;
        }

        public void CloseEvaluationMode()
        {
            LicenseRegistrationHelper.CloseEvaluationMode();
        }

        public void CloseProcesses()
        {
            LicenseRegistrationHelper.ClosePostSharpProcesses();
        }

        /// <summary>
        /// Wraps an evaluation-type core license for the edition value cast to LicensedProduct,
        /// passing true as the adapter's second argument where every other wrapping in this class
        /// passes false.
        /// </summary>
        public ILicense CreateEvaluationLicensePrototype()
        {
            return new LicenseAdapter(new CoreLicense((LicensedProduct)PostSharpProductEdition.Ultimate)
            { LicenseType = LicenseType.Evaluation },
                true );
        }

        public ILicense CreateFreeLicensePrototype() 
        {
            return new LicenseAdapter(new CoreLicense((LicensedProduct)PostSharpProductEdition.Ultimate)
            { LicenseType = LicenseType.Free},
                true);
        }

        /// <summary>
        /// Maps the helper's status one to one onto the abstract status; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public AbstractEvaluationPeriodStatus GetEvaluationPeriodStatus()
        {
            switch ( LicenseRegistrationHelper.GetEvaluationPeriodStatus() )
            {
                case EvaluationPeriodStatus.Closed:
                    return AbstractEvaluationPeriodStatus.Closed;
                case EvaluationPeriodStatus.New:
                    return AbstractEvaluationPeriodStatus.New;
                case EvaluationPeriodStatus.Open:
                    return AbstractEvaluationPeriodStatus.Open;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public string GetReportedLicenseType()
        {
            // Reloads first so the reported license is read after any change to the stored
            // licenses, not from an earlier load.
            this.parent.Reload();
            return this.parent.UnderlyingManager.GetReportedLicense().ToString();
        }

        public bool IsLicenseServerUrl( string value, out string errorMessage )
        {
            return LicenseServerClient.IsLicenseServerUrl( value, out errorMessage );
        }

        /// <summary>
        /// A null from License.Deserialize is reported as false with a null adapter instead of an
        /// exception.
        /// </summary>
        public bool TryParse(string licenseString, out LicenseAdapter licenseAdapter)
        {
            License license = License.Deserialize(licenseString);

            if (license == null)
            {
                licenseAdapter = null;
                return false;
            }
            else
            {
                licenseAdapter = new LicenseAdapter(license, false);
                return true;
            }
        }

        /// <summary>
        /// Explicit interface form forwards to the typed overload and widens the adapter to
        /// ILicense; on failure the out value is null.
        /// </summary>
        bool ILicenseRegistrationManager.TryParse(string licenseString, out ILicense license)
        {
            if (TryParse(licenseString, out var fred))
            {
                license = fred;
                return true;
            }
            else
            {
                license = default;
                return false;
            }
        }

        /// <summary>
        /// Reuses an existing adapter without reserializing; any other ILicense implementation
        /// works only if its LicenseString deserializes.
        /// </summary>
        private bool TryGetLicenseAdapter(ILicense license, out LicenseAdapter licenseAdapter)
        {
            if ( license is LicenseAdapter adapter )
            {
                licenseAdapter = adapter;
                return true;
            }

            return TryParse(license.LicenseString, out licenseAdapter);
        }

        public bool TestLicenseServer( string licenseServerUrl, out string errorMessage, out ILicense license )
        {
            if ( LicenseServerClient.TestLicenseServer( licenseServerUrl, out errorMessage, out var coreLicense ) )
            {
                license = new LicenseAdapter( coreLicense, false );
                return true;
            }
            else
            {
                license = null;
                return false;
            }
        }

        public ILicenseRegistrationResources Resources { get; }

        /// <summary>
        /// Leaves pages and state untouched, so no free-edition pages are added.
        /// </summary>
        public void AddFreeEditionLicensePages(IList pages, Dictionary<string, object> state)
        {
            // Nothing.
        }

        /// <summary>
        /// The configuration must be a LicenseConfigurationAdapter; any other implementation fails
        /// the cast with InvalidCastException.
        /// </summary>
        public void TryGetLease( IMessageSink messageSink, ILicenseConfiguration licenseConfiguration, bool cached)
        {
            this.parent.UnderlyingManager.TryGetLease(messageSink, ((LicenseConfigurationAdapter) licenseConfiguration).Underlying, cached);
        }


        public bool TryOpenEvaluationMode(out ILicense license)
        {
            if ( !LicenseRegistrationHelper.TryOpenEvaluationMode( false, out var openLicense ) )
            {
                license = null;
                return false;
            }

            license = new LicenseAdapter( openLicense, false);
            return true;
        }

        /// <summary>
        /// Each failure path returns false with an error message and mustCloseProcessesManually set
        /// to false, before any processes are closed.
        /// </summary>
        public bool TryRegisterLicense(ILicense license, out string errorMessage, out bool mustCloseProcessesManually)
        {
            // Rejects licenses that cannot live in the user profile before anything is stored or
            // notified.
            if ( license != null && !license.CanBeInstalledInUserProfile )
            {
                errorMessage = "This kind of license cannot be installed in the user profile.";
                mustCloseProcessesManually = false;
                return false;
            }

            // Normally, the recognized evaluation licenses would be always prototypes, even after deserialization.
            // Our serialized license format is however ambiguous:
            //  - A license does not know if it is a prototype.
            //  - A license does not know if it was activated online or is a recognized evaluation license.
            // Only when a license is deserialized, can we detect that it is a prototype and built it the old way.
            LicenseAdapter licenseAdapter = null;
            // An evaluation prototype is swapped for the license returned by opening evaluation
            // mode; this branch skips the pre-check and RegisterLicense below and only goes
            // through the later notification.
            if ( license != null && license.IsEvaluationLicense && license.IsPrototype)
            {
                if ( !this.TryOpenEvaluationMode(out var openLicense) )
                {
                    errorMessage = "Could not open the evaluation mode.";
                    mustCloseProcessesManually = false;
                    return false;
                }

                license = openLicense;
            }
            else
            {
                // A free prototype becomes a new free core license for the Il product with a
                // freshly generated GUID, so each such registration gets its own identity.
                if ( license != null && license.IsPrototype && license.IsFreeEdition )
                {
                    CoreLicense coreLicense = new CoreLicense( LicensedProduct.Il);

                    coreLicense.LicenseType = LicenseType.Free;

                    coreLicense.LicenseGuid = Guid.NewGuid();

                    license = new LicenseAdapter(coreLicense, false);
                }

                // Audited licenses are checked before storing: a block with severity Error or
                // higher aborts, while a lower-severity block is ignored and registration
                // continues.
                if ( license.IsAudited)
                {
                    if ( !this.TryGetLicenseAdapter( license, out licenseAdapter ) )
                    {
                        errorMessage = "Failed to parse the license key.";
                        mustCloseProcessesManually = false;
                        return false;
                    }

                    if ( !LicenseRegistrationHelper.NotifyLicenseRegistration( licenseAdapter.Underlying, true, out var blockMessage, out var blockSeverity ) )
                    {
                        if ( blockSeverity >= SeverityType.Error )
                        {
                            errorMessage = "The license key was blocked: " + blockMessage;
                            mustCloseProcessesManually = false;
                            return false;
                        }
                    }
                }

                // Stores the license string; the evaluation branch never reaches this call.
                LicenseRegistrationHelper.RegisterLicense(license.LicenseString, false);
            }

            // After storing, audited licenses get a second notification with false, reusing the
            // adapter from the pre-check when there was one; its result and messages are
            // discarded.
            if ( license.IsAudited)
            {
                if ( licenseAdapter == null && !this.TryGetLicenseAdapter( license, out licenseAdapter ) )
                {
                    errorMessage = "Failed to parse the license key.";
                    mustCloseProcessesManually = false;
                    return false;
                }

                LicenseRegistrationHelper.NotifyLicenseRegistration(licenseAdapter.Underlying, false, out _, out _);
            }

            // Processes are closed only after the license is stored and notified.
            mustCloseProcessesManually = LicenseRegistrationHelper.ClosePostSharpProcesses();
            errorMessage = null;
            return true;
        }


        /// <summary>
        /// Stores the URL through the same RegisterLicense call used for license strings, then
        /// closes processes; the result is always true.
        /// </summary>
        public bool TryRegisterLicenseServer( string url, out string errorMessage, out bool mustCloseProcessesManually )
        {
            LicenseRegistrationHelper.RegisterLicense( url , false);
            mustCloseProcessesManually = LicenseRegistrationHelper.ClosePostSharpProcesses();
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Passes false for both helper flags.
        /// </summary>
        public void UnregisterLicense(string licenseLicenseString)
        {
            LicenseRegistrationHelper.UnregisterLicense(licenseLicenseString, false, false);
        }
    }
}
