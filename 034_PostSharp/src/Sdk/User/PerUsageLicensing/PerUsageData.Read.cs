/*
 * Rebuilds a PerUsageData from the layout Write produces: signature, version, date, used license
 * strings, license mapping, then pairs of type hash and per-type data. Any exception while reading
 * is traced and turned into a null result instead of being thrown. Load opens a file and hands its
 * reader to Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    public sealed partial class PerUsageData
    {
        public static PerUsageData? Read( BinaryReader reader )
        {
            try
            {
                ISet<string> usedLicenses = new HashSet<string>();

                var signature = reader.ReadInt32();
                // A wrong signature throws here, and the catch below turns that into null.
                if ( signature != fileSignature )
                {
                    throw new InvalidDataException( "The file signature does not match" );
                }

                // unused for now
                // ReSharper disable once UnusedVariable
                var version = reader.ReadInt32();

                // The date comes back from its ToBinary form, which keeps its Kind.
                var date = DateTime.FromBinary( reader.ReadInt64() );

                // read the list of licenses used on this day
                {
                    var count = reader.ReadInt32();
                    for ( int i = 0; i < count; i++ )
                    {
                        var license = reader.ReadString();
                        usedLicenses.Add( license );
                    }
                }

                // The mapping must be read before the entries, because each entry's LicenseIdSet
                // is rebuilt against it; all entries share this one instance.
                var licenseMapping = PerUsageLicenseMapping.Read( reader );

                var hashSetCount = reader.ReadInt32();

                Dictionary<TypeHash, PerUsageTypeData> usageByHash = new Dictionary<TypeHash, PerUsageTypeData>( hashSetCount );
                for ( int i = 0; i < hashSetCount; i++ )
                {
                    var typeHash = TypeHash.Read( reader );
                    var usageInfo = PerUsageTypeData.Read( reader, licenseMapping );
                    // Indexer assignment means a repeated hash keeps the later entry instead of
                    // throwing.
                    usageByHash[typeHash] = usageInfo;
                }

                return new PerUsageData( usageByHash, usedLicenses, date );
            }
            catch (Exception e)
            {
                LicensingTrace.Licensing.WriteLine( e.GetType().Name + " thrown during DayUsageHashes deserialization: " + e.Message );
                return null;
            }
        }

        public static PerUsageData Load( string path )
        {
            // Errors from opening the file are raised here, outside Read's catch.
            using ( var reader = new BinaryReader( File.Open( path, FileMode.Open ) ) )
            {
                return Read(reader);
            }
        }
    }
}
