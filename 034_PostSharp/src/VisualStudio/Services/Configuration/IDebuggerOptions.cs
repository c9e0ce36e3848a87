/*
 * Debugger options: whether to step over aspects and whether to filter the call stack.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IDebuggerOptions : IOptions, IAsyncInitializedService
{
    bool StepOverAspects { get; set; }

    bool FilterCallStack { get; set; }
}
