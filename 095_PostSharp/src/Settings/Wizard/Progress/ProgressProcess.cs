/*
 * Assembles the ordered pages of a wizard step that runs progress tasks. The constructor stores
 * the task provider and the two page flags, and sets a default label and caption. GetParts then
 * builds the page sequence: parts from the linked progress process, an optional summary page, the
 * progress page and an optional done page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [Aggregatable]
    [ThreadAffine]
    public class ProgressProcess : IWizardProcess, IProgressTaskProvider
    {
        /// <summary>
        /// The array is a child of this aggregate, but the tasks it holds are only referenced, not
        /// owned.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private ImmutableArray<IProgressTask> tasks;

        public string CompletedMessage { get; set; }
        public string Label { get; set; }
        public string Caption { get; set; }

        [Reference] private readonly IProgressTaskProvider taskProvider;
        [Reference] private readonly IProgressProcess progressProcess;

        private readonly bool includeDonePage;
        private readonly bool includeSummaryPage;

        /// <summary>
        /// Both flags default to false, so by default the step adds only the progress page after
        /// any linked parts.
        /// </summary>
        protected ProgressProcess( [Required] IProgressTaskProvider taskProvider, bool includeDonePage = false,
            bool includeSummaryPage = false )
        {
            this.includeDonePage = includeDonePage;
            this.includeSummaryPage = includeSummaryPage;
            this.taskProvider = taskProvider;
            this.Label = "Progress";
            this.Caption = "Please wait while the operation is in progress.";
        }

        public virtual IWizardPart[] GetParts( IWizardController controller )
        {
            var items = new List<IWizardPart>();

            // The progress controller is inserted before the progress dialog.
            if ( this.progressProcess != null )
            {
                items.AddRange( this.progressProcess.GetParts( controller ) );
            }

            // The summary page precedes the progress page, so the user sees it before the work
            // starts.
            if ( this.includeSummaryPage )
            {
                items.Add( new SummaryPage( controller, this, null, null, true ) );
            }

            items.Add( new ProgressPage( controller, this ) );


            if ( this.includeDonePage )
            {
                items.Add( new DonePage( controller, this ) );
            }

            // With both flags set and no linked process, the result is summary, progress, done.
            return items.ToArray();
        }
    }
}
