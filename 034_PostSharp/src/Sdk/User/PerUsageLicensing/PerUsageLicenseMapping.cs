using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Per-type license usage bits are represented as a 32-bit integers to save space at the cost of
    /// having maximum of 32 different licenses used within a type. To solve this problem, we create
    /// a mapping file mapping license IDs to these integers we use here named license indices. This class represents this mapping.
    ///
    /// This mapping should always be saved along with the values it is used in, there're no guarantees on the ordering
    /// of the indices.
    /// </summary>
    public class PerUsageLicenseMapping
    {
        private readonly Dictionary<int, int> licenseIdToIndexMapping;
        private readonly Dictionary<int, int> indexToLicenseIdMapping;
        private int nextIndex;

        public PerUsageLicenseMapping()
        {
            this.licenseIdToIndexMapping = new Dictionary<int, int>();
            this.indexToLicenseIdMapping = new Dictionary<int, int>();
            this.nextIndex = 0;
        }

        private PerUsageLicenseMapping(Dictionary<int, int> licenseIdToIndexMapping, Dictionary<int, int> indexToLicenseIdMapping, int nextIndex)
        {
            this.licenseIdToIndexMapping = licenseIdToIndexMapping;
            this.indexToLicenseIdMapping = indexToLicenseIdMapping;
            this.nextIndex = nextIndex;
        }

        /// <summary>
        /// Gets the last index this mapping currently contains.
        /// </summary>
        public int LastIndex => this.nextIndex - 1;

        public int GetIndex( int licenseId )
        {
            if ( this.licenseIdToIndexMapping.TryGetValue( licenseId, out var currentIndex ) )
            {
                return currentIndex;
            }
            else
            {
                //We can only support up to 32 licenses
                if ( nextIndex >= 32 )
                {
                    throw new InvalidOperationException( "The mapping only supports up to 32 licenses, but more were registered." );
                }

                currentIndex = nextIndex++;
                this.licenseIdToIndexMapping[licenseId] = currentIndex;
                this.indexToLicenseIdMapping[currentIndex] = licenseId;

                return currentIndex;
            }
        }

        public IEnumerable<int> GetLicenseIds( int map)
        {
            //Enumerate all the licences
            for ( int licenceIndex = 0; licenceIndex < 32; licenceIndex++ )
            {
                //Check if the license under index `licenceIndex` has been used
                if ( ( map & ( 1 << licenceIndex ) ) == ( 1 << licenceIndex ) )
                {
                    //Convert the license index to a license id. If there is no associated license id, then no license was used at such an index.
                    if ( this.indexToLicenseIdMapping.TryGetValue( licenceIndex, out var licenceId ) )
                    {
                        yield return licenceId;
                    }
                }
            }
        }

        public void Write( BinaryWriter writer )
        {
            writer.Write( this.nextIndex );
            writer.Write( this.licenseIdToIndexMapping.Count );
            foreach ( var pair in this.licenseIdToIndexMapping )
            {
                writer.Write( pair.Key );
                writer.Write( pair.Value );
            }
        }

        public static PerUsageLicenseMapping Read( BinaryReader reader )
        {
            Dictionary<int, int> licenseIdToIndex = new Dictionary<int, int>();
            Dictionary<int, int> indexToLicenseId = new Dictionary<int, int>();
            var nextIndex = reader.ReadInt32();
            var count = reader.ReadInt32();
            for ( var i = 0; i < count; i++ )
            {
                var licenseId = reader.ReadInt32();
                var index = reader.ReadInt32();
                licenseIdToIndex[licenseId] = index;
                indexToLicenseId[index] = licenseId;
            }

            return new PerUsageLicenseMapping( licenseIdToIndex, indexToLicenseId, nextIndex );
        }
    }
}
