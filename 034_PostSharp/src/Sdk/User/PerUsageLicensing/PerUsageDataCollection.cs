using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Represents a list of multiple <see cref="PerUsageData"/> for multiple dates.
    /// </summary>
    /// <remarks>
    /// This class is used only for communication with the per-usage server. 
    /// </remarks>
    public sealed class PerUsageDataCollection
    {
        public IList<PerUsageData> DailyData { get; }

        public PerUsageDataCollection( IList<PerUsageData> dailyData )
        {
            this.DailyData = dailyData;
        }

        /// <summary>
        /// Verifies if the licenses used in this data are valid.
        /// </summary>
        public bool VerifyLicenses()
        {
            foreach ( PerUsageData dailyDatum in this.DailyData )
            {
                if ( dailyDatum.VerifyLicenses() == false )
                {
                    return false;
                }
            }

            return true;
        }

        public void Write( BinaryWriter writer )
        {
            writer.Write( this.DailyData.Count );
            foreach ( var dailyDatum in this.DailyData )
            {
                dailyDatum.Write( writer );
            }
        }

        public static PerUsageDataCollection Read(BinaryReader reader)
        {
            try
            {
                var count = reader.ReadInt32();
                IList<PerUsageData> dailyData = new List<PerUsageData>( count );
                for ( int i = 0; i < count; i++ )
                {
                    dailyData.Add( PerUsageData.Read( reader ) );
                }

                return new PerUsageDataCollection( dailyData );
            }
            catch ( Exception e )
            {
                LicensingTrace.Licensing?.WriteLine( e.GetType().Name + " thrown during PerUsageDataCollection deserialization: " + e.Message );
                throw;
            }
        }
    }
}
