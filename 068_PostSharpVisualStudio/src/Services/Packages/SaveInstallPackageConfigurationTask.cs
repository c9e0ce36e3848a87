/*
 * Saves the chosen package installation options through an IPackageService as a short progress
 * task that runs on the thread pool. The constructor stores both dependencies and fixes the
 * caption once, naming the solution's configuration file when a Visual Studio solution is open.
 * Execute records feature usage before saving.
 */
using System.ComponentModel;

namespace PostSharp.VisualStudio.Services.Packages
{
    using System.Threading.Tasks;
	using PostSharp.Patterns.Model;
	using PostSharp.Settings.Ceip;
	using PostSharp.Settings.Wizard.Progress;
	using PostSharp.Patterns.Threading;
    using EnvDTE80;
    using PostSharp.VisualStudio.Services.Serialization;


    /// <summary>
    /// Saves the selected installation options.
    /// </summary>
    [Immutable]
    internal sealed class SaveInstallPackageConfigurationTask : IProgressTask
    {
		[Reference]
        private readonly InstallPackageOptions options;

        [Reference]
        private readonly IPackageService packageService;

		public string Caption
        {
            // Assigned only in the constructor, so the caption stays fixed for the task's
            // lifetime.
            get; private set;
        }

        public bool IsLongRunning
        {
            get { return false; }
        }

        public Task Execute(IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken)
        {
	        // If the token is already cancelled before the work starts, the task ends cancelled
	        // without saving; once the save is running, the token is not checked.
	        return Task.Run(
				() =>
				{
					// Reported before saving, so usage is counted even if the save throws.
					MetricsUtilities.ReportFeatureUsage("Package.SaveInstallPackageConfiguration");

					this.packageService.SaveInstallPackageOptions(this.options);
				}, cancellationToken);
        }



		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new <see cref="SaveInstallPackageConfigurationTask"/>.
		/// </summary>
		internal SaveInstallPackageConfigurationTask( InstallPackageOptions options, IPackageService packageService )
		{
			this.options = options;
			this.packageService = packageService;

            EnvDTE80.DTE2 dte = (EnvDTE80.DTE2)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE));
            // Either the DTE service or its solution can be null, which selects the generic
            // caption below.
            if (dte !=null && dte.Solution != null)
            {
                Caption = string.Format("Save installation options to {0}.", ProjectDocument.GetConfigurationFileName( dte.Solution ));
            }
            else
            {
                Caption = "Save installation options";
            }
		}
	}
}
