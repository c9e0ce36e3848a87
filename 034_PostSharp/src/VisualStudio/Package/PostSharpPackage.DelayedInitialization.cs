/*
 * Runs the package's one-time delayed startup and shows user-facing errors.
 * OnIdeInitializedDelayedAsync sets the initializing flag as a guard and awaits
 * InitializePackageAsync. On failure it traces an error; on success it logs and then clears the
 * collected profiling data. ErrorMessageBoxHandler turns user-viewable exceptions into warning
 * message boxes through the service provider it was built with.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns;
using PostSharp.Patterns.Model;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        private async Task OnIdeInitializedDelayedAsync()
        {
            // A second call is treated as a broken invariant. Nothing in this method resets the
            // flag, so a later call will hit this throw.
            if (this.initializing)
            {
                throw new AssertionFailedException();
            }

            this.initializing = true;

            if (!await this.InitializePackageAsync())
            {
                TraceUtility.TraceError("PostSharpPackage delayed initialization failed.");
            }
            else
            {
                TraceUtility.TraceInformation("Performance data after PostSharpPackage initialization:\n" +
                                              ProfileAttribute.CollectedData.ToString());
                // The data is cleared after it is logged, so any later dump only holds
                // measurements taken after initialization.
                ProfileAttribute.CollectedData.Clear();
            }
        }

        #region Error handling

        private sealed partial class ErrorMessageBoxHandler
        {
            public ErrorMessageBoxHandler(ServiceProvider serviceProvider)
            {
                this.serviceProvider = serviceProvider;
            }

            public void OnShowUserViewableException(object sender, ShowExceptionEventArgs args)
            {
                // Only the exception's message is shown, under a fixed title, with a warning icon
                // and a single OK button.
                VsShellUtilities.ShowMessageBox(this.serviceProvider, args.Exception.Message, "PostSharp",
                    OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        #endregion
    }
}
