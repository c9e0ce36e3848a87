/*
 * Forwards each metrics call unchanged to the static Ceip MetricsUtilities, letting code that
 * holds only the IMetricsUtilities interface record exception counts, feature usage and
 * environment details without referring to the static class.
 */
using PostSharp.Extensibility;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Ceip;

namespace PostSharp.Settings.PostSharpIL
{
    internal class PostSharpMetricsUtilities : IMetricsUtilities
    {
        public void IncrementExceptionsPerSessionCount()
        {
            MetricsUtilities.IncrementExceptionsPerSessionCount();
        }

        public void ReportFeatureUsage(string feature)
        {
            MetricsUtilities.ReportFeatureUsage(feature);
        }

        public void SetVisualStudioEdition(string edition)
        {
            MetricsUtilities.SetVisualStudioEdition(edition);
        }

        public void SetVisualStudioVersion(string version) 
        {
            MetricsUtilities.SetVisualStudioVersion(version);
        }

        public void FlushFeatureUsage(bool canUpload)
        {
            MetricsUtilities.FlushFeatureUsage(canUpload);
        }
    }
}
