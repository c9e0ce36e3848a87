/*
 * Wraps the saving of logging profiles as a short progress task. The constructor snapshots the
 * profiles into an immutable list. Execute passes them, with the project and solution, to
 * LogProfileProcessor, which does all the work synchronously.
 */
#pragma warning disable CS0169

using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.Services.Serialization;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal sealed partial class ConfigureLoggingProfilesTask : IProgressTask, INotifyPropertyChanged
    {
        [Reference]
        private readonly Project project;
        [Reference]
        private readonly Solution solution;

        public ConfigureLoggingProfilesTask( IEnumerable<LogProfileModel> profiles, Project project, Solution solution )
        {
            // Copying here means later changes to the caller's sequence do not alter what Execute
            // saves.
            this.profiles = profiles.ToImmutableList();
            this.project = project;
            this.solution = solution;
        }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            LogProfileProcessor processor = new(this.project, this.solution);
            processor.SaveProfiles(this.profiles);

            // The save has already finished, so an already completed task is returned, consistent
            // with IsLongRunning being false.
            return Task.FromResult(true);
        }

        [Child(ItemsRelationship = RelationshipKind.Composition)]
        private ImmutableList<LogProfileModel> profiles
        {
            get;
            set;
        }

        public string Caption => "Save log profiles";

        public bool IsLongRunning => false;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
