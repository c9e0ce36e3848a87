/*
 * Watches the IDE extension manager and opens an uninstall survey in a browser when a pending
 * uninstall leaves one specific extension absent from the installed list. OnIdeInitialized gets
 * the manager from the global service provider, subscribes to its property-change events and then
 * freezes the object. Dispose removes that subscription. When the manager service is unavailable,
 * no handler is attached and the object is still frozen.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services
{
    [Export(typeof(IPackageExtensionService))]
    [Freezable]
    internal class PostUninstallService : IPackageExtensionService
    {
        /// <summary>
        /// Assigned only in OnIdeInitialized, before the freeze, and left null if the service
        /// lookup fails.
        /// </summary>
        [Reference]
        private IVsExtensionManager vsExtensionManager;

        public void OnIdeInitialized()
        {
            object result =
                ServiceProvider
                    .GlobalProvider
                    .GetService(typeof(SVsExtensionManager));

            if ( result != null )
            {
                this.vsExtensionManager = (IVsExtensionManager) result;
                ((INotifyPropertyChanged) this.vsExtensionManager).PropertyChanged +=
                    this.VsExtensionManagerOnPropertyChanged;
            }

            ((IFreezable) this).Freeze();
        }

        public void Dispose()
        {
            // The null check covers the case where the manager was never found or OnIdeInitialized
            // never ran.
            if ( this.vsExtensionManager != null )
            {
                ((INotifyPropertyChanged) this.vsExtensionManager).PropertyChanged -=
                    this.VsExtensionManagerOnPropertyChanged;
            }
        }

        private void VsExtensionManagerOnPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Reacts only to changes of RestartRequired whose new value is a pending uninstall;
            // other properties and other restart reasons are ignored.
            if ( eventArgs.PropertyName == "RestartRequired" &&
                 this.vsExtensionManager.RestartRequired == RestartReason.PendingUninstall )
            {
                // The identifier comparison is ordinal, so a listed identifier that differs in
                // letter case still counts as absent.
                if ( !this.vsExtensionManager.GetInstalledExtensions().Any(
                    e => string.Equals( e.Header.Identifier, "B1E3658F-0093-4C51-B4D2-5B31354F3E77", StringComparison.Ordinal ) ) )
                {
                    WebBrowser.OpenUrl(Links.UninstallSurvey, "Uninstall", null);
                }
            }
        }
    }
}
