/*
 * Builds the page sequence for a progress step of a wizard: the constructor stores a task provider
 * and two flags, and GetParts turns those flags into an ordered array of pages. The progress page
 * is always present, with an optional summary page before it and an optional done page after it.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using PostSharp.Reflection;

using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;

using PostSharp.Aspects;

namespace PostSharp.HQ.Wizard.Progress
{
	[ThreadAffine]
	public partial class ProgressProcess : IWizardProcess, IProgressTaskProvider
	{
		[Reference]
		private readonly IProgressTaskProvider taskProvider;
		[Reference]
		private readonly IProgressProcess progressProcess;

		[Child(ItemsRelationship = RelationshipKind.Child)]
		private System.Collections.Immutable.ImmutableArray<IProgressTask> tasks;

		/// <summary>
		/// When true, GetParts appends a DonePage after the progress page.
		/// </summary>
		private readonly bool includeDonePage;
		/// <summary>
		/// When true, GetParts puts a SummaryPage ahead of the progress page.
		/// </summary>
		private readonly bool includeSummaryPage;

		protected ProgressProcess( [Required] IProgressTaskProvider taskProvider, 
								[Optional] bool includeDonePage,
	[Optional] bool includeSummaryPage )
		{
			this.includeDonePage = includeDonePage;
			this.includeSummaryPage = includeSummaryPage;
			this.taskProvider = taskProvider;

			// Defaults that callers may overwrite through the public setters.
			this.Label = "Progress";
			this.Caption = "Please wait while the operation is in progress.";
		}

		#region IWizardProcess Members

		public string CompletedMessage { get; set; }

		public string Label { get; set; }

		public string Caption { get; set; }

		public virtual IWizardPart[] GetParts(IWizardController controller)
		{
			List<IWizardPart> pages = new List<IWizardPart>();

			// Pages from the referenced process, when one is set, come ahead of this process's own
			// pages.
			if ( progressProcess != null )
			{
				pages.AddRange(progressProcess.GetParts(controller));
			}

			if ( includeSummaryPage )
			{
				pages.Add(new SummaryPage(controller, this, null, null, true));
			}

			// Added on every call, so with both flags true the own pages are Summary, Progress,
			// Done, and with both false only Progress.
			pages.Add(new ProgressPage(controller, this));

			if ( includeDonePage )
			{
				pages.Add(new DonePage(controller, this));
			}

			return pages.ToArray();

		}

		#endregion
	}
}
