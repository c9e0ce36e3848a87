/*
 * Writes the data in the order Read expects: signature, algorithm version, binary date, used
 * license strings, one license mapping taken from the allocations, then each type hash with its
 * per-type data.
 */
using System.IO;
using System.Linq;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    public sealed partial class PerUsageData
    {
        public void Write( BinaryWriter writer )
        {
            writer.Write( fileSignature );
            writer.Write( AlgorithmVersion );
            writer.Write( this.Date.ToBinary() );

            writer.Write( this.UsedLicenses.Count );
            foreach ( var license in this.UsedLicenses )
            {
                writer.Write( license );
            }

            // These are all the license sets in this data, so they should all be using the same mapping.
            var mapping = this.LicenseAllocations.Values.FirstOrDefault().LicenseIds.Mapping ?? new PerUsageLicenseMapping();
            mapping.Write(writer);
            writer.Write( this.LicenseAllocations.Count );
            foreach ( var (typeHash, typeUsage) in this.LicenseAllocations )
            {
                typeHash.Write( writer );
                typeUsage.Write( writer );
            }
        }
    }
}
