/*
 * Holds two Learning Hub settings, a startup flag and a chat service URL, in backing fields behind
 * plain properties; [Synchronized] puts member access under a lock.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Cloud.Chat;


namespace PostSharp.VisualStudio.Services.Configuration
{
    [Synchronized]
    internal class LearningHubOptions : Options, ILearningHubOptions
    {
        private bool openOnStartup = false;
        /// <summary>
        /// Stays null until assigned, so readers of ChatServiceUrl must handle no URL.
        /// </summary>
        private string chatServiceUrl = null;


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
