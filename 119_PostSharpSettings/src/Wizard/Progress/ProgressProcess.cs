/*
 * Builds the ordered list of wizard pages for a progress step and passes task retrieval to the
 * task provider given at construction. GetPartsAsync adds pages in a fixed order: the parts of a
 * nested progress process if one is present, an optional summary page, the progress page, and then
 * an optional done page. The constructor fixes both page flags, while Label and Caption start with
 * default text that callers may overwrite. Because the class is marked thread-affine, its members
 * are meant to be used from the thread that owns the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Wizard.Progress
{
    [ThreadAffine]
    public class ProgressProcess : IWizardProcess, IProgressTaskProvider
    {
        [Child( ItemsRelationship = RelationshipKind.Child )]
        private ImmutableArray<IProgressTask> tasks;

        [Reference]
        private readonly IProgressTaskProvider taskProvider;

        [Reference]
        private readonly IProgressProcess? progressProcess;

        private readonly bool includeDonePage;
        private readonly bool includeSummaryPage;

        public string? CompletedMessage { get; set; }


        public virtual async Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();
            
            if ( this.progressProcess != null )
            {
                parts.AddRange( await this.progressProcess.GetPartsAsync( controller ) );
            }

            if ( includeSummaryPage )
            {
                // Added ahead of the progress page, so with both flags set the order is summary,
                // progress, done.
                parts.Add( new SummaryPage( controller, this, null, null, true ) );
            }
            
            parts.Add( new ProgressPage( controller, this ) );

            if (includeDonePage)
            {
                parts.Add( new DonePage( controller, this ) );
            }
            
            return parts.ToArray();
        }

        public virtual async Task<IEnumerable<IProgressTask>>
            GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            // Passes the cache flag and cancellation token on unchanged, with no filtering or
            // caching of its own.
            return await taskProvider.GetTasksAsync( acceptCache, cancellationToken );
        }

        public ProgressProcess( [NotNull] IProgressTaskProvider taskProvider, bool includeDonePage = false, bool includeSummaryPage = false )
        {
            this.includeDonePage = includeDonePage;
            this.includeSummaryPage = includeSummaryPage;
            this.taskProvider = taskProvider;

            Label = "Progress";
            Caption = "Please wait while the operation is in progress.";
        }

        public string? Label { get; set; }

        public string? Caption { get; set; }
    }
}
