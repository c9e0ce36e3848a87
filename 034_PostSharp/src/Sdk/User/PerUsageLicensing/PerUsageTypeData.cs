/*
 * Holds one type's compiled line count and the set of licenses it used, written as the line count
 * followed by the license mask. Read needs the mapping from its caller, and equality compares the
 * line count and the mask only.
 */
using System;
using System.IO;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Represents data about the use of one type - how many lines of code were compiled and which licenses were used.
    /// </summary>
    public readonly struct PerUsageTypeData : IEquatable<PerUsageTypeData>
    {
        public PerUsageTypeData(int linesOfCode, LicenseIdSet licenseIds)
        {
            LinesOfCode = linesOfCode;
            LicenseIds = licenseIds;
        }

        public int LinesOfCode { get; }
        public LicenseIdSet LicenseIds { get; }

        public void Write( BinaryWriter writer )
        {
            writer.Write( LinesOfCode );
            LicenseIds.Write( writer );
        }

        public static PerUsageTypeData Read( BinaryReader reader, PerUsageLicenseMapping mapping )
        {
            var linesOfCode = reader.ReadInt32();
            var licenseIds = LicenseIdSet.Read( reader, mapping );
            return new PerUsageTypeData( linesOfCode, licenseIds );
        }

        public override bool Equals( object obj )
        {
            // Any other object falls back to ValueType.Equals, which is false for null or for a
            // different type.
            return obj is PerUsageTypeData data ? this.Equals( data ) : base.Equals( obj );
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 keeps the line count from just cancelling bits of the mask,
                // and unchecked lets overflow wrap; for example, 2 lines and mask 1 give 794 ^ 1 =
                // 795.
                return ( LinesOfCode * 397 ) ^ LicenseIds.GetHashCode();
            }
        }

        public bool Equals( PerUsageTypeData other )
        {
            // The LicenseIdSet operator compares masks only, not mappings.
            return LinesOfCode == other.LinesOfCode && this.LicenseIds == other.LicenseIds;
        }

        public static bool operator ==( PerUsageTypeData left, PerUsageTypeData right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( PerUsageTypeData left, PerUsageTypeData right )
        {
            return !(left == right);
        }
    }
}
