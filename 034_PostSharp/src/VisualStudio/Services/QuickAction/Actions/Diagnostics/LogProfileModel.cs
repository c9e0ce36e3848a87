/*
 * Holds a logging profile's name and description as a model object built from a LoggingProfile by
 * FromProfile, with its state placed under reader-writer synchronization by the class-level
 * attribute.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [ReaderWriterSynchronized]
    public sealed class LogProfileModel
    {
        private string profileName;
        private string description;
        public string ProfileName
        {
            get => this.profileName;
            set => this.profileName = value;
        }
        public string Description
        {
            get => this.description;
            set => this.description = value;
        }

        /// <summary>
        /// Copies only Name and Description; a null profile throws a NullReferenceException when
        /// its Name is read.
        /// </summary>
        public static LogProfileModel FromProfile(LoggingProfile profile)
        {
            return new LogProfileModel
            {
                ProfileName = profile.Name,
                Description = profile.Description
            };
        }
    }
}
