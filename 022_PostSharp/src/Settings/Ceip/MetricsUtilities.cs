/*
 * Tracks editor usage metrics: edition and version strings, a fixed statistical weight, the device
 * id and a set of used feature names, all held in VisualStudioUsage. Initialize registers the
 * metric items, ReportFeatureUsage adds names, and FlushFeatureUsage hands the data to
 * VisualStudioUsage.Flush only when usage reporting is set to Yes. Every member except the
 * exception counter runs under one shared lock.
 */
using System;

using PostSharp.Sdk.User;
using PostSharp.Sdk.User.Metrics;

namespace PostSharp.Settings.Ceip
{
    public static class MetricsUtilities
    {
        /// <summary>
        /// Reported as the StatisticalWeight metric each time Initialize runs.
        /// </summary>
        private const double vsixStatisticalWeight = 1;
        private static readonly object metricsUtilitiesLock = new object();

        private static readonly MetricString visualStudioVersion = new MetricString("VisualStudio.Version");
        private static readonly MetricString visualStudioEdition = new MetricString("VisualStudio.Edition");

        public static void SetVisualStudioEdition ( string edition )
        {
            // A null argument is ignored, so any earlier value stays in place.
            if ( edition!=null ) visualStudioEdition.Value = edition;
        }

        public static void SetVisualStudioVersion ( string version )
        {
            if ( version!=null ) visualStudioVersion.Value = version;
        }

        public static void Initialize()
        {
            lock (metricsUtilitiesLock)
            {
                VisualStudioUsage.Initialize();

                VisualStudioUsage.Items.Add( visualStudioVersion );
                VisualStudioUsage.Items.Add( visualStudioEdition );
                VisualStudioUsage.Items.Add( new MetricDouble( "StatisticalWeight", vsixStatisticalWeight ) );
                VisualStudioUsage.Items.Add( new MetricString( "ClientId", UserSettings.DeviceId ) );
            }
        }

        public static void ReportFeatureUsage(string featureName)
        {
            TraceUtility.TraceInformation("Reporting feature usage: {0}.", featureName);
            lock (metricsUtilitiesLock)
            {
                // The "VSX." prefix is added to every name, and AddIfAbsent keeps a repeated
                // report from adding a duplicate entry.
                VisualStudioUsage.UsedFeatures.Set.AddIfAbsent("VSX." + featureName);
            }
        }

        public static void IncrementExceptionsPerSessionCount()
        {
            VisualStudioUsage.ExceptionsPerSessionCount.Value++;
        }

        public static void FlushFeatureUsage(bool canUpload)
        {
            lock (metricsUtilitiesLock)
            {
                if (UserSettings.UsageReportingAction == ReportingAction.Yes )
                {
                    TraceUtility.TraceInformation($"Flushing feature usage {(canUpload ? "with" : "without")} possible upload.");
                    VisualStudioUsage.Flush( canUpload, null );
                }
                else
                {
                    TraceUtility.TraceInformation("UsageReporting disabled, feature usage cannot by flushed.");
                }
                // This runs in both branches, so features recorded while reporting is off are
                // dropped, not kept for a later flush.
                VisualStudioUsage.UsedFeatures.Set.Clear();
            }
        }
    }
}
