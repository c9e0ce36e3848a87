/*
 * Advanced options: a logging switch and an integer delay setting tied to symbol file changes.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IAdvancedOptions : IOptions, IAsyncInitializedService
{
    bool LogEnabled { get; set; }

    int DelayAfterSymbolFileChanged { get; set; }
}
