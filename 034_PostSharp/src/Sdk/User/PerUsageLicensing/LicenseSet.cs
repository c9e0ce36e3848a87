/*
 * Pairs the LicenseIdSet built from a collection of licenses with the combined packages those
 * licenses grant. Equality, hashing and emptiness use only the id set, so two sets with equal
 * masks compare equal whatever their LicensedPackages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    public readonly struct LicenseSet : IEquatable<LicenseSet>
    {
        public LicenseIdSet LicenseIds { get; }
        public LicensedPackages LicensedPackages { get; }
        public bool IsEmpty => this.LicenseIds.IsEmpty;

        public LicenseSet( PerUsageLicenseMapping mapping, IReadOnlyCollection<License> licenses )
        {
            this.LicenseIds = LicenseIdSet.FromLicenses( mapping, licenses.Select( l => l.LicenseId ) );
            this.LicensedPackages = LicensedPackages.None;
            foreach ( var license in licenses )
            {
                // Each license's packages are merged with | starting from None; an empty
                // collection gives an empty id set and None.
                this.LicensedPackages |= license.GetLicensedPackages();
            }
        }

        public bool Equals( LicenseSet other )
        {
            return this.LicenseIds.Equals( other.LicenseIds );
        }

        public override bool Equals( object obj )
        {
            return obj is LicenseSet set && this.Equals( set );
        }

        public override int GetHashCode()
        {
            return this.LicenseIds.GetHashCode();
        }

        public static bool operator ==( LicenseSet left, LicenseSet right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( LicenseSet left, LicenseSet right )
        {
            return !left.Equals( right );
        }

        public override string ToString()
        {
            // Doubled braces print literal braces around the ids and the packages.
            return $"{{{this.LicenseIds}}}->{{{this.LicensedPackages}}}";
        }
    }
}
