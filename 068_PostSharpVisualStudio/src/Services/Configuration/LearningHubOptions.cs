/*
 * Holds two learning-hub settings, an open-on-startup flag and a chat service URL, which are
 * passed to the options service along with the class name given to the Options base.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// PostSharp's Synchronized aspect makes calls on an instance run one thread at a time,
    /// including these property accessors.
    /// </summary>
    [Synchronized]
    internal class LearningHubOptions : Options, ILearningHubOptions
    {
        public LearningHubOptions(IOptionsService optionsService) : base(optionsService, nameof(LearningHubOptions))
        {
        }

        private bool openOnStartup;
        private string chatServiceUrl;

        public bool OpenOnStartup
        {
            get => this.openOnStartup;
            set => this.openOnStartup = value;
        }

        public string ChatServiceUrl
        {
            get => this.chatServiceUrl;
            set => this.chatServiceUrl = value;
        }
    }
}
