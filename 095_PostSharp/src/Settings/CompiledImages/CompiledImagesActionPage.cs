/*
 * Records the user's answer to the compiled-images prompt in UserSettings: install marks the
 * shared process for execution and resets the last question time to DateTime.MinValue, ask later
 * stores the current time, and never ask turns the prompt off; the latter two move the wizard on.
 */
using System;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Controls;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages
{
    /// <summary>
    /// Wizard page asking whether the user wants to install compiled images.
    /// </summary>
    [NotifyPropertyChanged]
    internal partial class CompiledImagesActionPage : WizardPage
    {
        /// <summary>
        /// Process marked for execution through the page's wizard controller when Install is
        /// clicked.
        /// </summary>
        [Reference] private readonly InstallCompiledImagesProcess process;

        private void Install_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.process.MarkForExecute(this.Controller);

            UserSettings.LastInstallCompiledImagesQuestionTime = DateTime.MinValue;
        }

        private void AskLater_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.Controller.GoToNextPage();

            // Stores the reminder time.
            UserSettings.LastInstallCompiledImagesQuestionTime = UserSettings.GetCurrentDateTime();
        }

        private void NeverAsk_OnClick( object sender, RoutedEventArgs e )
        {
            // Stores the "never ask" state.
            UserSettings.AskInstallCompiledImages = false;

            this.Controller.GoToNextPage();
        }
    }
}
