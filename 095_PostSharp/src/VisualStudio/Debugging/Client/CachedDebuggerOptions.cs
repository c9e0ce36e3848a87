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

        public CachedDebuggerOptions( IOptionsService options, ISolutionOptions solutionOptions )
        {
            this.DebuggerTraceWindow = options.AdvancedOptions.DiagnosticWindow;
            this.StepOverAspects = options.DebuggerOptions.StepOverAspects;
            this.FilterCallStack = options.DebuggerOptions.FilterCallStack;
            this.DebuggerExtensionsDisabled = solutionOptions.DebuggerExtensionsMode ==
                                              DebuggerExtensionsMode.Disabled;
        }
    }
}
