/*
 * Stores two boolean debugger settings, call-stack filtering and stepping over aspects, as plain
 * fields behind read-write properties whose accessors do no checks.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
  /// <summary>
  /// The Synchronized threading model keeps these getters and setters from running on several
  /// threads at once.
  /// </summary>
  [Synchronized]
  internal class DebuggerOptions : Options, IDebuggerOptions
  {
    bool filterCallStack;

    [AggregatedProperty]
    public bool FilterCallStack
    {
      get { return this.filterCallStack; }
      set { this.filterCallStack = value; }
    }

    bool stepOverAspects;

    [AggregatedProperty]
    public bool StepOverAspects
    {
      get { return this.stepOverAspects; }
      set { this.stepOverAspects = value; }
    }
  }
}
