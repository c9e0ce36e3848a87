using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    // The constructor of the logging dialog's page, which 034 lost (the process creates it with its controller, the
    // action instance whose profile it sets, and itself, which has read the profiles): the list shows the profiles,
    // the instance's profile (or the first, "Default") selected.
    public partial class LogOptionsPage
    {
        public LogOptionsPage( IWizardController controller, LogActionInstance model, LogWizardProcess process ) : base( controller )
        {
            this.model = model;
            this.InitializeComponent();
            this.Caption = "Select the logging profile";

            this.allProfiles = new AdvisableCollection<LogProfileModel>();

            foreach ( var profile in process.LogProfiles ?? Enumerable.Empty<LoggingProfile>() )
            {
                if ( !profile.IsDeleted )
                {
                    this.allProfiles.Add( LogProfileModel.FromProfile( profile ) );
                }
            }

            this.visibleProfiles = this.allProfiles;
            this.profilesList.ItemsSource = this.visibleProfiles;
            this.profilesList.DisplayMemberPath = nameof(LogProfileModel.ProfileName);
            this.profilesList.SelectedValue = this.allProfiles.FirstOrDefault( p => p.ProfileName == model.State.SelectedProfile?.ProfileName ) ??
                                              this.allProfiles.FirstOrDefault();
        }
    }
}
