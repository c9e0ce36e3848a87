using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Tool options for metrics in the solution explorer.
    /// </summary>
    internal class MetricsOptions : Options, IMetricsOptions
    {
        public MetricsOptions(IOptionsService optionsService) : base(optionsService, nameof(MetricsOptions))
        {
        }

        /// <inheritdoc />
        public bool ShowAvoidedRatio { get; set; }

        /// <inheritdoc />
        public bool ShowSavedRatio { get; set; }
    }
}
