/*
 * Builds the wizard pages for a progress step and supplies its tasks by forwarding to the task
 * provider given at construction. Each page receives this object, which lets it read the captions
 * and ask for tasks.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Calls on an instance are expected from the thread that created it.
    /// </summary>
    [ThreadAffine]
    public class ProgressProcess : IWizardProcess, IProgressTaskProvider 
    {
        /// <summary>
        /// The array is owned by this object, but the tasks in it are only referenced, not owned.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableArray<IProgressTask> tasks;
        private readonly bool includeDonePage;
        private readonly bool includeSummaryPage;

        [Reference] private readonly IProgressTaskProvider taskProvider;

        [Reference] private readonly IProgressProcess progressProcess;
        public string CompletedMessage { get; set; }
        public string Label { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// A null task provider is rejected, and both optional pages are off by default.
        /// </summary>
        public ProgressProcess( [Required] IProgressTaskProvider taskProvider, bool includeDonePage = false, bool includeSummaryPage = false)
        {
            Label = "Progress";
            Caption = "Please wait while the operation is in progress.";
            this.includeDonePage = includeDonePage;
            this.includeSummaryPage = includeSummaryPage;
            this.taskProvider = taskProvider;
        }


        public virtual async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();
            if (this.progressProcess != null)
                parts.AddRange( await this.progressProcess.GetPartsAsync( controller ) );
            if (this.includeSummaryPage)
                parts.Add(new SummaryPage( controller, this, includeElapsedTime: true ) );
            // The progress page is always added, so with both flags true the order is summary,
            // progress, done.
            parts.Add(new ProgressPage(controller, this));

            if (this.includeDonePage)
                parts.Add( new DonePage( controller, this ) );
            return parts.ToArray();
        }

        public virtual async Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken)
        {
            // A null result from the provider fails here instead of being returned.
            return Invariant.EnsureNotNull(await this.taskProvider.GetTasksAsync( acceptCache, cancellationToken ));
        }
    }
}
