/*
 * Learning hub options: whether to open on startup, and the chat service address as a string.
 */
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface ILearningHubOptions : IOptions, IAsyncInitializedService
{
    bool OpenOnStartup { get; set; }

    string ChatServiceUrl { get; set; }
}
