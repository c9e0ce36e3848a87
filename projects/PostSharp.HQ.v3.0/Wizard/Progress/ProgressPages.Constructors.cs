using System.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    // The constructors of 105's progress, done and summary pages, which the pages lack (their fields are set by them);
    // written from their caller, the progress process, in the form of the settings library's pages.

    public partial class ProgressPage
    {
        public ProgressPage( IWizardController controller, ProgressProcess process )
            : base( controller )
        {
            this.process = process;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.InitializeComponent();
            this.Label = process.Label;
            this.Caption = process.Caption;
            this.NextButtonEnabled = false;
            this.BackButtonEnabled = false;
        }
    }

    public partial class DonePage
    {
        public DonePage( IWizardController controller, ProgressProcess process )
            : base( controller, true )
        {
            this.process = process;
            this.InitializeComponent();
            this.messageTextBlock.Text = process.CompletedMessage ?? "The operation has completed.";
            this.Label = "Done";
            this.Caption = "Done";
            this.BackButtonEnabled = false;
            this.CancelButtonEnabled = false;
        }
    }

    public partial class SummaryPage : WizardPage
    {
        public SummaryPage( IWizardController controller, IProgressTaskProvider taskProvider, string caption, string introText, bool includeElapsedTime )
            : base( controller )
        {
            this.taskProvider = taskProvider;
            this.InitializeComponent();
            this.Label = "Summary";
            this.Caption = caption ?? "The following steps will be performed.";
        }
    }
}
