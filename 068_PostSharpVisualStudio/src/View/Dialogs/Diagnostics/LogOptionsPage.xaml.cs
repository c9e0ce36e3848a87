/*
 * Code-behind for a wizard page that shows logging profiles and stores the user's choice in the
 * shared action state. Selection changes are copied into model.State.SelectedProfile, and the
 * hyperlink opens help on configuring logging profiles.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class LogOptionsPage : WizardPage
    {
        [Reference]
        private readonly LogWizardProcess process;
        [Reference]
        private readonly LogActionInstance model;

        /// <summary>
        /// The page owns this collection, but its profile items are only references, so they are
        /// not made children of the page.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<LogProfileModel> visibleProfiles;
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<LogProfileModel> allProfiles;

        [Reference]
        private readonly IVsUIShell shell;

        private void ProfilesList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the update when the selection is cleared or no model is set; the cast assumes
            // list items are LogProfileModel.
            if (profilesList.SelectedValue != null && model != null)
                model.State.SelectedProfile = (LogProfileModel) profilesList.SelectedValue;
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            PostSharp.Settings.WebBrowser.OpenUrl(Links.ConfiguringLoggingProfiles, "LoggingWizard", null);
        }
    }
}
