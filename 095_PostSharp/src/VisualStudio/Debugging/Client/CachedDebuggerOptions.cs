/*
 * Takes one snapshot of debugger-related settings from the advanced, debugger and solution option
 * sources, so readers get a consistent set of values without querying those services again.
 */
#pragma warning disable 282

using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.SolutionOptions;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [Immutable]
    internal sealed class CachedDebuggerOptions
    {
        public readonly bool DebuggerExtensionsDisabled;
        public readonly bool StepOverAspects;
        public readonly bool FilterCallStack;

        public readonly bool DebuggerTraceWindow;

        /// <summary>
        /// Reads each setting once, so later changes need a new instance.
        /// </summary>
        public CachedDebuggerOptions( IAdvancedOptions advancedOptions, IDebuggerOptions debuggerOptions, ISolutionOptions solutionOptions )
        {
            // The trace-window flag comes from the advanced logging setting.
            this.DebuggerTraceWindow = advancedOptions.LogEnabled;
            this.StepOverAspects = debuggerOptions.StepOverAspects;
            this.FilterCallStack = debuggerOptions.FilterCallStack;
            // True only for Disabled; any other mode leaves extensions enabled.
            this.DebuggerExtensionsDisabled = solutionOptions.DebuggerExtensionsMode ==
                                              DebuggerExtensionsMode.Disabled;
        }
    }
}
