using System;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Packages of the product that a licence grants and that a feature requires.
    /// </summary>
    [Flags]
    public enum LicensedPackages
    {
        None = 0,

        /// <summary>
        /// The aspects of the free edition (method-boundary and method-interception aspects).
        /// </summary>
        Essentials = 0x01,

        /// <summary>
        /// The aspect framework as a whole.
        /// </summary>
        Framework = 0x02,

        /// <summary>
        /// Architecture constraints and weaver plug-ins of third parties.
        /// </summary>
        Constraints = 0x04
    }

    /// <summary>
    /// Operations on <see cref="LicensedPackages"/>.
    /// </summary>
    public static class LicensedPackagesHelper
    {
        /// <summary>
        /// Replaces a requirement of the <see cref="LicensedPackages.Framework"/> package by one of the
        /// <see cref="LicensedPackages.Essentials"/> package, when <paramref name="downgrade"/> is set.
        /// </summary>
        public static LicensedPackages DowngradeFrameworkToEssentials( LicensedPackages packages, bool downgrade )
        {
            if ( !downgrade || (packages & LicensedPackages.Framework) == 0 )
            {
                return packages;
            }

            return (packages & ~LicensedPackages.Framework) | LicensedPackages.Essentials;
        }
    }
}
