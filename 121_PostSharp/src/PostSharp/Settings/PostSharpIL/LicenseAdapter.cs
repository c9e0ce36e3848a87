/*
 * Wraps a License so it can be exposed through ILicense. Most members forward straight to the
 * wrapped License, while Description and IsHighestProductEdition derive their values from its
 * product name, product and license type. The adapter holds only the wrapped license and the
 * prototype flag, both set once in the constructor and read-only afterwards.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Sdk.Extensibility.Licensing;
using System;

namespace PostSharp.Settings.PostSharpIL
{
    [Immutable]
    internal class LicenseAdapter : ILicense
    {
        public License Underlying { get; }

        /// <summary>
        /// isPrototype is stored as given and is not checked against the wrapped license.
        /// </summary>
        public LicenseAdapter(License underlying, bool isPrototype = false)
        {
            this.Underlying = underlying;
            this.IsPrototype = isPrototype;
        }

        public string Description
        {
            get
            {
                // The product name is always part of the result, and the license type name is
                // appended only when it is non-empty.
                string productName = this.Underlying.GetProductName(false);

                string licenseType = this.Underlying.GetLicenseTypeName();

                // For example, product name "A" with type name "B" yields "A, B", while a null or
                // empty type name yields just "A".
                if ( !string.IsNullOrEmpty( licenseType ) )
                {
                    return productName + ", " + licenseType;
                }
                else
                {
                    return productName;
                }
            }
        }
        public int LicenseId => this.Underlying.LicenseId;
        public string Licensee => this.Underlying.Licensee;
        public DateTime? ValidTo => this.Underlying.ValidTo;
        public DateTime? SubscriptionEndDate => this.Underlying.SubscriptionEndDate;
        public Guid? LicenseUniqueId => this.Underlying.LicenseGuid;

        public bool IsEvaluationLicense => this.Underlying.IsEvaluationLicense();
        public bool IsHighestProductEdition
        {
            get
            {
                // Ultimate counts as highest whatever its license type. Community counts only for
                // the six license types listed below, and any other product returns false.
                switch (Underlying.Product)
                {
                    case LicensedProduct.Ultimate:
                        return true;
                    case LicensedProduct.Community:
                        switch (Underlying.LicenseType)
                        {
                            case LicenseType.EducationOrUser:
                            case LicenseType.OpenSource:
                            case LicenseType.Startup:
                            case LicenseType.AcademicOrDevelopment:
                            case LicenseType.Benefits:
                            case LicenseType.IdeCommunity:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }
        public bool IsAudited => this.Underlying.IsAudited();
        public bool CanBeInstalledInUserProfile => this.Underlying.IsUserLicense();
        public bool IsPrototype { get; }
        /// <summary>
        /// True only when the license type is exactly Evaluation.
        /// </summary>
        public bool IsFreeEdition => this.Underlying.LicenseType == LicenseType.Evaluation;
        public string LicenseString => this.Underlying.LicenseString;

        public bool Validate( out string errorDescription )
        {
            // The cast makes null bind to the Validate overload whose first parameter is a byte
            // array, and any error text comes back through errorDescription.
            return this.Underlying.Validate( (byte[]) null, out errorDescription );
        }
    }
}
