/*
 * Holds Learning Hub settings, an open-on-startup flag and a nullable chat service URL, with
 * access serialized by the Synchronized aspect.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

[Synchronized]
internal class LearningHubOptions : Options, ILearningHubOptions, IAsyncInitializedService
{
    public bool OpenOnStartup { get; set; }

    public string? ChatServiceUrl { get; set; }
}
