/*
 * Stores two metrics display flags, one for the avoided ratio and one for the saved ratio, as
 * plain fields on an Options subclass.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Synchronized lets only one thread at a time get or set these flags.
    /// </summary>
    [Synchronized]
    class MetricsOptions : Options, IMetricsOptions
    {
        private bool showAvoidedRatio;

        public bool ShowAvoidedRatio { get => this.showAvoidedRatio; set => this.showAvoidedRatio = value; }

        private bool showSavedRatio;

        public bool ShowSavedRatio { get => this.showSavedRatio; set => this.showSavedRatio = value; }
    }
}
