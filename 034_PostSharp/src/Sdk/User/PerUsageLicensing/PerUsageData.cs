using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Data class representing information sent to the license server regarding a project's compilation.
    /// It is composed of:
    /// - Hashes of the type names which were compiled that day
    /// - List of licenses information regarding the licenses used
    /// - Date of the information - the day it was fetched
    /// </summary>
    public sealed partial class PerUsageData
    {
        private readonly TypeHasher hasher = new TypeHasher();

        public IReadOnlyDictionary<TypeHash, PerUsageTypeData> LicenseAllocations { get; }
        public ISet<string> UsedLicenses { get; }
        public DateTime Date { get; }

        public PerUsageData( IReadOnlyDictionary<TypeHash, PerUsageTypeData> allocationInfo, ISet<string> usedLicenses, DateTime date)
        {
            this.LicenseAllocations = allocationInfo;
            this.UsedLicenses = usedLicenses;
            this.Date = date;
        }

        public PerUsageData( IReadOnlyDictionary<string, PerUsageTypeData> allocationInfo, ISet<string> usedLicenses, DateTime date)
        {
            this.LicenseAllocations = allocationInfo.ToDictionary( kvp => this.hasher.GetHash( kvp.Key ), kvp => kvp.Value );
            this.UsedLicenses = usedLicenses;
            this.Date = date;
        }

        /// <summary>
        /// Verifies if the licenses used in this data are approved.
        /// </summary>
        public bool VerifyLicenses()
        {
            foreach ( var license in UsedLicenses )
            {
                if ( !License.Deserialize( license ).VerifySignature() )
                {
                    return false;
                }
            }

            return true;
        }
        
        private const int fileSignature = 0x100;
        public const uint AlgorithmVersion = 1;
    }
}
