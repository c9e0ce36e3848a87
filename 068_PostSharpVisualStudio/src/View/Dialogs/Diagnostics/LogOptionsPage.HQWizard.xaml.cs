/*
 * Wizard page that lists the logging profiles read by the wizard process and lets the user create,
 * edit or delete them. Two collections work together: allProfiles keeps every profile, including
 * ones marked deleted, while visibleProfiles is bound to the list and loses deleted entries.
 * Picking a profile stores it on the model and enables Next, and moving on saves the changed or
 * deleted profiles through the process.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
  [GuiThread]
  public partial class LogOptionsPage
  {
    internal LogOptionsPage( HQ.Wizard.IWizardController controller, CustomAttributeQuickActionInstance model, LogWizardProcess process )
      : base( controller )
    {
      this.model = model;
      this.process = process;
      InitializeComponent();

      // The process has read the profiles; deleted ones are not listed.
      this.allProfiles = new AdvisableCollection<LogProfileModel>( process.LogProfiles.Where( p => !p.IsDeleted ).Select( LogProfileModel.FromProfile ) );
      // Deletion removes items only from visibleProfiles, so allProfiles still holds them with
      // their deleted flag for SaveProfiles.
      this.visibleProfiles = new AdvisableCollection<LogProfileModel>( this.allProfiles );
      this.profilesList.ItemsSource = this.visibleProfiles;
    }

    public override void OnNext()
    {
      // Saving comes before base.OnNext so the changes are written before the wizard leaves this
      // page.
      SaveProfiles();
      base.OnNext();
    }

    private void SaveProfiles()
    {
      // Untouched profiles are skipped, and deleted ones are sent along so the process can remove
      // them.
      process.SaveLogProfiles( allProfiles.Where( p => p.IsDirty || p.IsDeleted ).ToList() );
    }

    private void List_OnSelectionChanged( object sender, SelectionChangedEventArgs e )
    {
      // A null selection, as after the selected profile is deleted, leaves the Next button as it
      // is.
      if (this.profilesList.SelectedValue != null)
      {
        if (this.model != null)
          this.model.SelectedProfile = (LogProfileModel) profilesList.SelectedValue;
        NextButtonEnabled = true;
      }
    }

    private void EditProfile_Click( object sender, RoutedEventArgs e )
    {
      var p = (LogProfileModel) ((Button) sender).DataContext;

      p.ForbiddenNames = this.visibleProfiles.Select( p1 => p1.ProfileName ).ToList();
      // The profile's own name is taken out so that keeping its current name is not rejected as a
      // duplicate.
      p.ForbiddenNames.Remove( p.ProfileName );

      new LogProfileDialog( p ).ShowDialog();
    }

    private void DeleteProfile_Click( object sender, RoutedEventArgs e )
    {
      if (MessageBox.Show(
        "Are you sure you want to delete this logging profile?\r\nThis may cause compilation errors if there are any aspect using it.",
        "Confirm removal", MessageBoxButton.YesNo,
        MessageBoxImage.Question ) == MessageBoxResult.Yes)
      {
        var p = (LogProfileModel) ((Button) sender).DataContext;

        p.IsDeleted = true;

        this.visibleProfiles.Remove( p );
      }

      // Next is disabled even when the deletion is declined, until another profile is selected.
      this.NextButtonEnabled = false;
    }

    private void NewProfile_Click( object sender, RoutedEventArgs e )
    {
      var p = new LogProfileModel
                {
                  ProfileName = "New profile",
                  ForbiddenNames = this.visibleProfiles.Select( p1 => p1.ProfileName ).ToList()
                };

      bool? dialogResult = new LogProfileDialog( p ).ShowDialog();

      if (dialogResult == true)
      {
        this.allProfiles.Add( p );
        this.visibleProfiles.Add( p );
        this.profilesList.SelectedIndex = this.visibleProfiles.Count - 1;
      }
    }
  }
}
