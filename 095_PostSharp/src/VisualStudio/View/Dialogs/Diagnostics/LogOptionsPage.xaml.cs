/*
 * Code-behind for a thread-affine wizard page where the user picks a logging profile; each
 * selection in the profiles list is written into the shared action model's state, and a hyperlink
 * opens help on configuring logging profiles.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.View.Dialogs.Diagnostics.Models;
using PostSharp.VisualStudio.View.Dialogs.ReferenceCounting;


namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class LogOptionsPage : WizardPage
    {
        /// <summary>
        /// Marked as references, so the page does not own these objects.
        /// </summary>
        [Reference]
        private readonly LogWizardProcess process;
     
        [Reference]
        private readonly LogActionInstance model;
        [Reference]
        private readonly IVsUIShell shell;

        /// <summary>
        /// The collection is a child of the page, but its profile items are only references.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<LogProfileModel> visibleProfiles;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<LogProfileModel> allProfiles;
        
        private void ProfilesList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a missing model leaves the current selected profile
            // unchanged.
            if (this.profilesList.SelectedValue != null && model != null)
            {
                // The cast expects every list item to be a LogProfileModel.
                this.model.State.SelectedProfile = (LogProfileModel)this.profilesList.SelectedValue;
            }
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            PostSharp.Settings.WebBrowser.OpenUrl(Links.ConfiguringLoggingProfiles, "LoggingWizard", null);
        }
    }
}
