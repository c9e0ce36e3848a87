using System;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    // What the settings programs of the 2026 line (121's adapters) read from a licence, written on the fields of the
    // 2.x licence (051). The key format carries no subscription end and no audit flag.
    public partial class License
    {
        /// <summary>The licence in its text form.</summary>
        public string LicenseString => this.Serialize();

        /// <summary>The end of the maintenance subscription; the key format has no such field.</summary>
        public DateTime? SubscriptionEndDate => null;

        public bool IsEvaluationLicense() => this.LicenseType == LicenseType.Evaluation;

        /// <summary>Whether the use of the licence is reported (per-usage licences); the key format has no such flag.</summary>
        public bool IsAudited() => false;

        /// <summary>Whether the licence may be registered in a user profile: any but a licence for a whole site.</summary>
        public bool IsUserLicense() => this.LicenseType != LicenseType.Site && this.LicenseType != LicenseType.Global;

        public string GetProductName( bool withEdition )
        {
            switch ( this.Product )
            {
                case LicensedProduct.Ultimate:
                    return withEdition ? "PostSharp Ultimate" : "PostSharp";
                case LicensedProduct.Community:
                    return withEdition ? "PostSharp Essentials" : "PostSharp";
                case LicensedProduct.Il:
                    return withEdition ? "PostSharp Framework" : "PostSharp";
                case LicensedProduct.Threading:
                    return "PostSharp Threading";
                case LicensedProduct.Caching:
                    return "PostSharp Caching";
                case LicensedProduct.Model:
                    return "PostSharp MVVM";
                case LicensedProduct.Serialization:
                    return "PostSharp Serialization";
                default:
                    return "PostSharp";
            }
        }

        /// <summary>The kind of licence for people (empty for a plain commercial licence).</summary>
        public string GetLicenseTypeName()
        {
            switch ( this.LicenseType )
            {
                case LicenseType.Commercial:
                case LicenseType.None:
                    return "";
                case LicenseType.Evaluation:
                    return "Evaluation License";
                case LicenseType.Free:
                    return "Free Edition";
                default:
                    return this.LicenseType + " License";
            }
        }

        /// <summary>
        /// Checks the signature and the validity period. A licence whose signature does not verify (no vendor key is
        /// held here, so no signed licence does) is invalid. The public-key token of the licence, when it has one, must
        /// be <paramref name="publicKeyToken"/> (any when <c>null</c>).
        /// </summary>
        public bool Validate( byte[] publicKeyToken, out string errorDescription )
        {
            if ( !this.VerifySignature() )
            {
                errorDescription = "The cryptographic signature of the license is invalid.";
                return false;
            }

            if ( publicKeyToken != null && this.PublicKeyToken != null && !((System.Collections.IStructuralEquatable) this.PublicKeyToken).Equals( publicKeyToken, System.Collections.StructuralComparisons.StructuralEqualityComparer ) )
            {
                errorDescription = "The license is for another assembly.";
                return false;
            }

            if ( this.ValidFrom.HasValue && this.ValidFrom.Value > DateTime.Now )
            {
                errorDescription = "The license is not yet valid.";
                return false;
            }

            if ( this.ValidTo.HasValue && this.ValidTo.Value < DateTime.Now )
            {
                errorDescription = "The license has expired.";
                return false;
            }

            errorDescription = null;
            return true;
        }
    }

    /// <summary>
    /// Asks licence servers (121): the address check and the test that the settings pages make before registering one.
    /// Both are those of the licence manager (051).
    /// </summary>
    public static class LicenseServerClient
    {
        public static bool IsLicenseServerUrl( string value, out string errorMessage )
            => UserLicenseManager.IsLicenseServerUrl( value, out errorMessage );

        /// <summary>Downloads a lease; <c>false</c> unless its licence's signature verifies.</summary>
        public static bool TestLicenseServer( string url, out string errorMessage, out License license )
            => UserLicenseManager.TestLicenseServer( url, out errorMessage, out license );
    }
}
