using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class LogOptionsPage : WizardPage
    {
        [Reference]
        private readonly PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.LogActionInstance model;

        private AsyncRef<IVsUIShell> shell { get; set; }

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private Patterns.Collections.AdvisableCollection<PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.LogProfileModel> visibleProfiles { get; set; }

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private Patterns.Collections.AdvisableCollection<PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.LogProfileModel> allProfiles { get; set; }

        private void ProfilesList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.profilesList.SelectedValue != null && this.model != null)
            {
                this.model.State.SelectedProfile = (LogProfileModel) this.profilesList.SelectedValue;
            }
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            PostSharp.Settings.WebBrowser.OpenUrl(Links.ConfiguringLoggingProfiles, "LoggingWizard", null);
        }
    }
}
