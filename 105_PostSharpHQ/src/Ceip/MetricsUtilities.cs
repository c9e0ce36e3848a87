using PostSharp.Sdk.User;
using PostSharp.Sdk.User.Metrics;

namespace PostSharp.HQ.Ceip
{
    public static class MetricsUtilities
    {
        // Object to use for mutual exclusion.
        readonly static object metricsUtilitiesLock = new object();

        // Version du produit.
        readonly static MetricString visualStudioVersion = new MetricString( "VisualStudio.Version" );

        // Edition du produit.
        readonly static MetricString visualStudioEdition = new MetricString( "VisualStudio.Edition" );

        const double vsixStatisticalWeight = 1.0;

        /// <summary>
        /// Add the Visual Studio product edition to metrics collection.
        /// </summary>
        public static void SetVisualStudioEdition( string edition )
        {
            if ( edition != null )
            {
                visualStudioEdition.Value = edition;
            }
        }

        /// <summary>
        /// Add the Visual Studio product version to metrics collection.
        /// </summary>
        public static void SetVisualStudioVersion( System.Version version )
        {
            if ( version != null )
            {
                visualStudioVersion.Value = version.ToString();
            }
        }

        /// <summary>
        /// Initialize metrics and static user data.
        /// </summary>
        public static void Initialize()
        {
            lock ( metricsUtilitiesLock )
            {
                VisualStudioUsage.Initialize();
                VisualStudioUsage.Items.Add( visualStudioVersion );
                VisualStudioUsage.Items.Add( visualStudioEdition );
                VisualStudioUsage.Items.Add( new MetricDouble( "StatisticalWeight", vsixStatisticalWeight ) );
                VisualStudioUsage.Items.Add( new MetricString( "ClientId", UserSettings.ClientId ) );
            }
        }

        /// <summary>
        /// Add a feature usage to the usage report.
        /// </summary>
        /// <param name="featureName">The feature name.</param>
        public static void ReportFeatureUsage( string featureName )
        {
            TraceUtility.TraceInformation( "Reporting feature usage: {0}.", featureName );
            lock ( metricsUtilitiesLock )
            {
                VisualStudioUsage.UsedFeatures.Set.AddIfAbsent( "VSX." + featureName );
            }
        }

        /// <summary>
        /// Increments the <see cref="VisualStudioUsage.ExceptionsPerSessionCount"/> value.
        /// </summary>
        public static void IncrementExceptionsPerSessionCount()
        {
            ++VisualStudioUsage.ExceptionsPerSessionCount.Value;
        }

        /// <summary>
        /// Write the usage feature information in a file that will be sent during next upload.
        /// </summary>
        /// <param name="canUpload">Indicates if the usage report can upload various metadata information.</param>
        public static void FlushFeatureUsage( bool canUpload )
        {
            lock ( metricsUtilitiesLock )
            {
                if ( UserSettings.UsageReportingAction == ReportingAction.Yes )
                {
                    TraceUtility.TraceInformation( $"Flushing feature usage {( canUpload ? "with" : "without" )} possible upload.");
                    VisualStudioUsage.Flush( canUpload, null );
                }
                else
                {
                    TraceUtility.TraceInformation( "UsageReporting disabled, feature usage cannot by flushed." );
                }
                VisualStudioUsage.UsedFeatures.Set.Clear();
            }
        }
    }
}
