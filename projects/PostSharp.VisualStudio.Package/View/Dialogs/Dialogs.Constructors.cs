using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.View.Dialogs
{
    // Constructors of the quick actions' dialogs of 034 that no copy of them holds; written from their callers and
    // the fields and controls the classes use.

    /// <summary>The IDE's dialog window around the settings wizard, running the given processes in turn.</summary>
    public partial class VsWizardWindow
    {
        public VsWizardWindow( IEnumerable<IWizardProcess> processes )
            : this()
        {
            var processList = new List<IWizardProcess>( processes );
            this.Loaded += async ( sender, args ) => await this.control.InitializeAsync( null, processList );
        }

        public VsWizardWindow( params IWizardProcess[] processes )
            : this( (IEnumerable<IWizardProcess>) processes )
        {
        }
    }

    /// <summary>The page where the user picks one of the actions of a group.</summary>
    public partial class SelectActionPage
    {
        public SelectActionPage( IWizardController controller, SelectActionProcess process, SelectActionOptions options )
            : base( controller )
        {
            this.InitializeComponent();
            this.process = process;
            this.Label = options.Label;
            this.Caption = options.Caption;
            this.promptLabel.Content = options.Prompt;
            this.NextButtonEnabled = false;
            this.actionList.ItemsSource = process.QuickActions;
            this.actionList.PropertyChanged += this.ActionList_OnPropertyChanged;
            this.actionList.Navigate += this.ActionList_OnNavigate;
        }
    }
}

namespace PostSharp.VisualStudio.View.Dialogs.Packages
{
    /// <summary>The page where the user picks the projects that a solution-wide action applies to.</summary>
    public partial class SelectProjectsPage
    {
        public SelectProjectsPage( IWizardController controller, ISolutionLevelProcess process, IEnumerable<ProjectModel> projects )
            : base( controller )
        {
            this.process = process;
            this.Projects = ImmutableList.CreateRange( projects );
            this.InitializeComponent();
            this.Label = "Projects";
            this.Caption = "Select the projects";
        }
    }
}

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    using PostSharp.Settings.Wizard;

    /// <summary>
    /// The page (095's) where the user gives the relationship of each reference field of the type that gets an
    /// aggregatable aspect; its grid edits the fields of the process's state, which the action instance reads.
    /// </summary>
    public partial class AggregatableFieldsPage
    {
        public AggregatableFieldsPage( IWizardController controller, AggregatableClientProcess process )
            : base( controller )
        {
            this.InitializeComponent();
            this.Label = "Relationships";
            this.Caption = "Specify the relationship of each field";
            this.grid.ItemsSource = process.State.Members;
        }
    }
}
