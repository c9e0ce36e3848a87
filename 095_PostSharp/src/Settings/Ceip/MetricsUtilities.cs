/*
 * Records Visual Studio usage metrics in the static VisualStudioUsage store. Version and edition
 * live in metric objects that Initialize registers, together with a weight of 1 and the device id.
 * Feature names are added to a set, and FlushFeatureUsage hands everything on only when usage
 * reporting is set to Yes. Initialize has to run before a flush for these items to be in the
 * store.
 */
using System;
using PostSharp.Diagnostics;
using PostSharp.Diagnostics.LocationProviders;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Reflection;
using PostSharp.Sdk.User;
using PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Utilities;
using PostSharp.Settings;

namespace PostSharp.Settings.Ceip
{
    public static class MetricsUtilities
    {
        const double vsixStatisticalWeight = 1;
        /// <summary>
        /// Serializes Initialize, ReportFeatureUsage and FlushFeatureUsage;
        /// IncrementExceptionsPerSessionCount does not take it.
        /// </summary>
        static readonly object metricsUtilitiesLock = new object();

        /// <summary>
        /// Initialize adds these same instances, so setter calls made after it still change the
        /// values the store holds.
        /// </summary>
        static readonly MetricString visualStudioVersion = new MetricString("VisualStudio.Version");
        static readonly MetricString visualStudioEdition = new MetricString("VisualStudio.Edition");

        public static void SetVisualStudioEdition(string edition)
        {
            // A null edition leaves the previous value in place.
            if (edition != null)
            {
                visualStudioEdition.Value = edition;
            }
        }

        public static void SetVisualStudioVersion(Version version)
        {
            if (version != null)
            {
                visualStudioVersion.Value = version.ToString();
            }
        }

        public static void Initialize()
        {
            lock (metricsUtilitiesLock)
            {
                VisualStudioUsage.Initialize();

                VisualStudioUsage.Items.Add(visualStudioVersion);
                VisualStudioUsage.Items.Add(visualStudioEdition);
                VisualStudioUsage.Items.Add(new MetricDouble("StatisticalWeight", vsixStatisticalWeight));
                VisualStudioUsage.Items.Add(new MetricString("ClientId", UserSettings.DeviceId));
            }
        }

        public static void ReportFeatureUsage(string featureName)
        {
            TraceUtility.TraceInformation("Reporting feature usage: {0}.", featureName);
            lock (metricsUtilitiesLock)
            {
                // AddIfAbsent keeps each name once until the next flush clears the set; reporting
                // "Foo" twice stores a single "VSX.Foo".
                VisualStudioUsage.UsedFeatures.Set.AddIfAbsent("VSX." + featureName);
            }
        }

        public static void IncrementExceptionsPerSessionCount()
        {
            VisualStudioUsage.ExceptionsPerSessionCount.Value += 1;
        }

        public static void FlushFeatureUsage(bool canUpload)
        {
            lock (metricsUtilitiesLock)
            {
                if (UserSettings.UsageReportingAction == ReportingAction.Yes)
                {
                    TraceUtility.TraceInformation(string.Format("Flushing feature usage {0} possible upload.", (canUpload ? "with" : "without")));
                    VisualStudioUsage.Flush(canUpload);
                }
                else
                {
                    TraceUtility.TraceInformation("UsageReporting disabled, feature usage cannot by flushed.");
                }

                // Runs whether or not reporting is enabled, so features reported while disabled
                // are discarded instead of being kept for a later flush.
                VisualStudioUsage.UsedFeatures.Set.Clear();
            }
        }
    }
}
