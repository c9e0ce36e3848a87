/*
 * Holds two learning hub settings, a startup flag and a chat service URL, as plain fields behind
 * properties on an Options subclass.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Synchronized lets only one thread at a time read or write these fields.
    /// </summary>
    [Synchronized]
    class LearningHubOptions : Options, ILearningHubOptions
    {
        private bool openOnStartup;

        public bool OpenOnStartup { get => this.openOnStartup; set => this.openOnStartup = value; }

        private string chatServiceUrl;

        public string ChatServiceUrl { get => this.chatServiceUrl; set => this.chatServiceUrl = value; }
    }
}
