/*
 * Settings panel for compiled images that binds to itself, reports whether any images are
 * installed through the manager's installed-version list, uninstalls the selected image through a
 * modal wizard, and keeps an "ask to install" flag in step with user settings. ReloadUserSettings
 * and SaveProperties move that flag between the field and UserSettings.
 */
using System;
using System.Windows;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages
{
    [ThreadAffine, NotifyPropertyChanged]
    public partial class CompiledImagesControl
    {
        public CompiledImagesControl()
        {
            // The manager is created before DataContext and InitializeComponent, so bindings never
            // see it as null.
            this.CompiledImagesManager = new CompiledImagesManager();
            this.DataContext = this;
            this.InitializeComponent();
        }

        [Reference]
        public CompiledImagesManager CompiledImagesManager { get; private set; }

        public bool NoImagesInstalled => !ImagesInstalled;

        [SafeForDependencyAnalysis]
        public bool ImagesInstalled
        {
            // A null installed-version list counts as no images installed.
            get { return CompiledImagesManager.InstalledVersions == null ? false : CompiledImagesManager.InstalledVersions.Count > 0; }
        }

        public bool CanUninstall
        {
            get
            {
                return !string.IsNullOrEmpty(SelectedInstalledCompiledImage);
            }
        }

        public string SelectedInstalledCompiledImage { get; set; }

        public bool AskInstall {get { return this.askInstall; } set { this.askInstall = value; } }

        /// <summary>
        /// The initializer reads the stored setting once, without refreshing UserSettings first.
        /// </summary>
        private bool askInstall = UserSettings.AskInstallCompiledImages;

        public void ReloadUserSettings()
        {
            UserSettings.Refresh();

            this.AskInstall = UserSettings.AskInstallCompiledImages;
        }

        public void ReloadInstalledImages()
        {
            this.CompiledImagesManager.Refresh();
        }


        private void UninstallClick(object sender, RoutedEventArgs e)
        {
            if (this.SelectedInstalledCompiledImage != null)
            {
                new WizardWindow(new UninstallCompiledImagesProcess(this.SelectedInstalledCompiledImage))
                {
                    Title = "Uninstall compiled images",
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
                // Runs after the modal dialog closes, so the installed list is reloaded once the
                // uninstall has finished.
                this.CompiledImagesManager.Refresh();
            }
        }

        public void SaveProperties()
        {
            // Only when the flag changes from off to on are both timestamps reset to
            // DateTime.MinValue.
            if (this.AskInstall && !UserSettings.AskInstallCompiledImages)
            {
                UserSettings.LastInstallCompiledImagesQuestionTime = DateTime.MinValue;
                UserSettings.LastPrepareToolTime = DateTime.MinValue;
            }
            UserSettings.AskInstallCompiledImages = this.AskInstall;
        }
    }
}
