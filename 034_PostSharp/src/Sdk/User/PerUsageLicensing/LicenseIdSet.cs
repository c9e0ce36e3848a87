/*
 * Stores a set of license ids as a 32-bit mask whose bit positions are indices handed out by a
 * PerUsageLicenseMapping, so the bits can only be turned back into ids through that same mapping.
 * Adding a license asks the mapping for the id's index, which may register a new index, and ORs
 * that bit into a new set. Equality and hashing look only at the mask, never at the mapping. Write
 * stores only the mask, so Read needs the mapping from its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Represents a set of licences as bits. Can store at most 32 different licences per a given mapping.
    /// </summary>
    public readonly struct LicenseIdSet : IEquatable<LicenseIdSet>
    {
        private readonly int licenseIdBitMap;
        public PerUsageLicenseMapping Mapping { get; }

        public LicenseIdSet( PerUsageLicenseMapping licenseMapping)
            : this( licenseMapping, 0) {}

        public LicenseIdSet( PerUsageLicenseMapping licenseMapping, int licenseIdBitMap)
        {
            this.Mapping = licenseMapping;
            this.licenseIdBitMap = licenseIdBitMap;
        }

        /// <summary>
        /// Number of set bits; for example, mask 0b101 gives 2.
        /// </summary>
        public int Count => BitSetHelper.CountBits( this.licenseIdBitMap );

        public bool IsEmpty => this.licenseIdBitMap == 0;

        /// <summary>
        /// Gets a new instance of <see cref="LicenseIdSet" /> and associates the license with such id with its mapping.
        /// </summary>
        public LicenseIdSet WithLicense( int licenseId )
        {
            // GetIndex registers unknown ids in the shared mapping and throws
            // InvalidOperationException once 32 indices are taken.
            var index = Mapping.GetIndex( licenseId );
            return new LicenseIdSet( this.Mapping, AddLicenseId( this.licenseIdBitMap, index ) );
        }

        internal static LicenseIdSet FromLicenses( PerUsageLicenseMapping licenseMapping, IEnumerable<int> licenseIds )
        {
            var result = 0;
            // A duplicate id maps to the same index, so setting its bit again leaves the mask
            // unchanged.
            foreach ( int licenseId in licenseIds )
            {
                result = AddLicenseId( result, licenseMapping.GetIndex( licenseId ) );
            }

            return new LicenseIdSet( licenseMapping, result );
        }

        private static int AddLicenseId( int mapping, int index )
        {
            // For example, indices 0 and 2 give mask 5; index 31 sets the sign bit and makes the
            // mask negative.
            return mapping | ( 1 << index );
        }

        public IEnumerable<int> GetLicenseIds()
        {
            // Ids come back in ascending index order, not in the order they were added, and bits
            // with no mapped id are skipped.
            return Mapping.GetLicenseIds( this.licenseIdBitMap );
        }

        public override bool Equals( object obj )
        {
            // Two sets built on different mappings compare equal whenever their masks match, even
            // if the bits stand for different ids.
            return obj is LicenseIdSet set && this.Equals( set );
        }

        public override int GetHashCode()
        {
            return this.licenseIdBitMap.GetHashCode();
        }

        public static bool operator ==( LicenseIdSet left, LicenseIdSet right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( LicenseIdSet left, LicenseIdSet right )
        {
            return !( left == right );
        }

        public bool Equals( LicenseIdSet other )
        {
            return this.licenseIdBitMap == other.licenseIdBitMap;
        }

        public void Write( BinaryWriter writer )
        {
            writer.Write( this.licenseIdBitMap );
        }

        public static LicenseIdSet Read( BinaryReader reader, PerUsageLicenseMapping licenseMapping )
        {
            return new LicenseIdSet( licenseMapping, reader.ReadInt32() );
        }

        public override string ToString()
        {
            return string.Join( ", ", this.GetLicenseIds() );
        }
    }
}
