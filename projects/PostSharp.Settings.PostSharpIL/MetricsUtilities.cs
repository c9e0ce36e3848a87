using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.Ceip
{
    /// <summary>
    /// The usage metrics of the IDE extension (its features used in a session, the IDE version and edition, the
    /// exceptions of the session), queued with the usage reports when the user allows them. 022 holds the class,
    /// written on the engine's usage metrics (<c>Metrics.VisualStudioUsage</c>), which the engine keeps internal; this
    /// one keeps the same record itself and writes it to the same upload queue.
    /// </summary>
    public static class MetricsUtilities
    {
        private static readonly object metricsUtilitiesLock = new object();
        private static readonly SortedSet<string> usedFeatures = new SortedSet<string>( StringComparer.Ordinal );
        private static string visualStudioVersion;
        private static string visualStudioEdition;
        private static int exceptionsPerSessionCount;

        public static void SetVisualStudioEdition( string edition )
        {
            if ( edition != null ) visualStudioEdition = edition;
        }

        public static void SetVisualStudioVersion( string version )
        {
            if ( version != null ) visualStudioVersion = version;
        }

        public static void Initialize()
        {
            lock ( metricsUtilitiesLock )
            {
                usedFeatures.Clear();
                exceptionsPerSessionCount = 0;
            }
        }

        public static void ReportFeatureUsage( string featureName )
        {
            TraceUtility.TraceInformation( "Reporting feature usage: {0}.", featureName );
            lock ( metricsUtilitiesLock )
            {
                usedFeatures.Add( "VSX." + featureName );
            }
        }

        public static IReadOnlyCollection<string> UsedFeatures
        {
            get
            {
                lock ( metricsUtilitiesLock )
                {
                    return new List<string>( usedFeatures );
                }
            }
        }

        public static void IncrementExceptionsPerSessionCount()
        {
            lock ( metricsUtilitiesLock )
            {
                exceptionsPerSessionCount++;
            }
        }

        /// <summary>Writes the session's record into the upload queue when the user allows usage reports.</summary>
        public static void FlushFeatureUsage( bool canUpload )
        {
            lock ( metricsUtilitiesLock )
            {
                if ( UserSettings.UsageReportingAction != ReportingAction.Yes )
                {
                    return;
                }

                TraceUtility.TraceInformation( $"Flushing feature usage {(canUpload ? "with" : "without")} possible upload." );

                Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
                File.AppendAllText( Path.Combine( UserSettings.UploadQueueDirectory, "Usage-VisualStudio.log" ),
                                    string.Format( "MetricsEventKind=VisualStudioUsage;VisualStudio.Version={0};VisualStudio.Edition={1};ClientId={2};" +
                                                   "Exceptions.PerSessionCount={3};UsedFeatures={4}{5}",
                                                   visualStudioVersion, visualStudioEdition, UserSettings.DeviceId, exceptionsPerSessionCount,
                                                   string.Join( ",", usedFeatures ), Environment.NewLine ) );
                usedFeatures.Clear();
            }
        }
    }
}
