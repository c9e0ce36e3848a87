/*
 * Holds two flags, ShowAvoidedRatio and ShowSavedRatio, with member access serialized by the
 * Synchronized aspect.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

[Synchronized]
internal class MetricsOptions : Options, IMetricsOptions, IAsyncInitializedService
{
    public bool ShowAvoidedRatio { get; set; }

    public bool ShowSavedRatio { get; set; }
}
