using System;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.SolutionOptions;

public enum DebuggerExtensionsMode
{
    Enabled,
    Disabled,

    /// <summary>
    /// Disables the exception navigator if the debugger is attached, runs it otherwise.
    /// </summary>
    FromVisualStudioOnly
}

public interface ISolutionOptions : IAsyncInitializedService
{
    bool SolutionWideProcessingEnabled { get; set; }

    DebuggerExtensionsMode DebuggerExtensionsMode { get; set; }

    event EventHandler? Changed;
}
