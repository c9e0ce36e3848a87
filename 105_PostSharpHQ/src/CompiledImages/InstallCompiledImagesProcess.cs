/*
 * Offers a wizard step for installing compiled images and turns the user's choice into background
 * work. GetParts supplies a single page. MarkForExecute sets a flag and moves the wizard on, and
 * GetTasks yields the install task only after that flag is set. The task runs a separate user
 * program with an install switch and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using PostSharp;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.HQ.Annotations;
using PostSharp.HQ.Wizard;
using System.Diagnostics;
using PostSharp.Sdk.User;
using PostSharp.HQ.Wizard.Progress;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.HQ.Utilities;

namespace PostSharp.HQ.CompiledImages
{
	[ThreadAffine]
	sealed class InstallCompiledImagesProcess : IProgressProcess
	{
		readonly bool disableBackButton;
		/// <summary>
		/// Set only by MarkForExecute and never cleared, so MarkForExecute must run before GetTasks
		/// is enumerated.
		/// </summary>
		bool markedForExecute;

		public InstallCompiledImagesProcess(bool disableBackButton = false)
		{
			this.disableBackButton = disableBackButton;
		}

		public Wizard.IWizardPart[] GetParts(IWizardController controller)
		{
			return new Wizard.IWizardPart[] {new CompiledImagesActionPage(controller, this, disableBackButton)};
		}

		public void MarkForExecute(IWizardController controller)
		{
			this.markedForExecute = true;
			controller.GoToNextPage();
		}

		/// <summary>
		/// acceptCache is not used; this yields either zero tasks or exactly one, depending on the
		/// flag.
		/// </summary>
		public IEnumerable<IProgressTask> GetTasks( bool acceptCache )
		{
			if (this.markedForExecute)
				yield return new InstallCompiledImagesTask();
		}

		[ImmutableAttribute]
		private sealed class InstallCompiledImagesTask : IProgressTask
		{
			public event PropertyChangedEventHandler PropertyChanged = delegate { };

			public string Caption
			{
				get { return "Installing compiled images"; }
			}

			public bool IsLongRunning { get { return true; } }

			public async Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
			{
				var process = UserSettings.StartUserProgram("/InstallCompiledImagesImpl", true);
				if (process == null)
					throw new UserException("Failed to run installation process");

				await process.WaitForExitAsync(cancellationToken);

				// Only exit code zero counts as success; for example, exit code 3 surfaces as a
				// UserException that includes the 3.
				if (process.ExitCode != 0)
					throw new UserException("Installation process failed to install compiled images. Process failed with code: " + process.ExitCode);
			}
		}
	}
}
