/*
 * Metrics options with separate switches for showing the avoided ratio and the saved ratio.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IMetricsOptions : IOptions, IAsyncInitializedService
{
    bool ShowAvoidedRatio { get; set; }

    bool ShowSavedRatio { get; set; }
}
