/*
 * Stores two boolean metrics display settings, showing the avoided ratio and the saved ratio, as
 * plain fields behind read-write properties whose accessors do no checks.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
  [Synchronized]
  internal class MetricsOptions : Options, IMetricsOptions
  {
    /// <summary>
    /// Both flags start as false until a setter assigns them.
    /// </summary>
    bool showAvoidedRatio;

    [AggregatedProperty]
    public bool ShowAvoidedRatio
    {
      get { return this.showAvoidedRatio; }
      set { this.showAvoidedRatio = value; }
    }

    bool showSavedRatio;

    [AggregatedProperty]
    public bool ShowSavedRatio
    {
      get { return this.showSavedRatio; }
      set { this.showSavedRatio = value; }
    }
  }
}
