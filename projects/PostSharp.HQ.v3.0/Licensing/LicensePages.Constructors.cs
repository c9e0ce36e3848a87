using PostSharp.Aspects;
using PostSharp.HQ.Wizard;

namespace PostSharp.HQ.Licensing
{
    // The constructors of 105's licence pages, which the pages lack (their fields are set by them); written from the
    // fields the pages read and from their callers, the licence and registration processes. The action page's XAML
    // names its buttons but not their handlers, so the constructor joins them.

    internal partial class LicenseActionPage
    {
        public LicenseActionPage( IWizardController controller, LicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "License";
            this.Caption = "Choose how to use the product.";
            this.startEvaluationButton.Click += this.StartEvaluationButton_OnClick;
            this.startEvaluationButton.IsEnabled = process.CanStartEvaluation;
            this.registerLicenseButton.Click += this.RegisterLicenseButton_OnClick;
            this.noLicenseKeyButton.Click += this.NoLicenseButton_OnClick;
            this.registerExpressButton.Click += this.RegisterExpressButton_OnClick;
        }
    }

    internal partial class LicenseServerPage
    {
        public LicenseServerPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.DataContext = process;
            this.Label = "License Server";
            this.Caption = "Enter the URL of your license server.";
        }
    }

    internal partial class EvaluationRegistrationPage2
    {
        public EvaluationRegistrationPage2( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "Evaluation";
            this.Caption = "Register to start the evaluation.";
        }
    }

    internal partial class ExpressRegistrationPage2
    {
        public ExpressRegistrationPage2( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "Registration";
            this.Caption = "Register to use the free edition.";
        }
    }

    internal partial class AreasOfInterestPage
    {
        public AreasOfInterestPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "Areas of Interest";
            this.Caption = "Tell us what you are interested in.";

            // The control reads and saves the user's set of areas; the page's own context is the process.
            this.control.DataContext = process.RegistrationForm.AreasOfInterest;
        }
    }

    // The wait page registers what the pages before it gave, once shown (after the page it follows has been left).
    internal partial class LicenseWaitPage
    {
        private readonly RegisterLicenseProcess process;

        public LicenseWaitPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "Registration";
            this.Caption = "Please wait while the license is being registered.";
            this.NextButtonEnabled = false;
            this.BackButtonEnabled = false;
        }

        public override void OnActivated()
        {
            base.OnActivated();
            this.Dispatcher.BeginInvoke( new System.Action( () => this.process.Register( this.Controller ) ) );
        }
    }

    // 105's form has the constructor the weaver rewrote (its depth argument, the hook of its aspects); this gives the
    // parameterless one its XAML users create it with, and the hook, which has nothing to do unwoven.
    public partial class RegistrationForm
    {
        public RegistrationForm()
            : this( ConstructorDepth.Zero )
        {
        }

        private void OnInstanceConstructed()
        {
        }
    }
}
