using System;
using System.Windows;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    // The constructors of 119's licence pages, which the pages lack (their fields are set by them); written from the
    // fields the pages read and from their caller, the registration process, and the view models their XAML binds to.

    public partial class LicenseActionPage
    {
        public LicenseActionPage( IWizardController controller, LicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.Label = "License";
            this.Caption = process.Resources.RegisterLicenseProcessTitle;
        }
    }

    public partial class EnterLicenseKeyPage
    {
        public EnterLicenseKeyPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.DataContext = process;
            this.Label = "License Key";
            this.Caption = "Enter your license key.";
        }
    }

    public partial class ConsentPage
    {
        public ConsentPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.acceptLicenseAgreementControl.PropertyChanged += this.OnAcceptLicenseAgreementControlPropertyChanged;
            this.Label = "License Agreement";
            this.Caption = "Accept the license agreement.";
            this.NextButtonEnabled = false;
        }
    }

    public partial class EvaluationRegistrationPage
    {
        public EvaluationRegistrationPage( IWizardController controller, RegisterLicenseProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();
            this.DataContext = process;
            this.acceptLicenseAgreementControl.PropertyChanged += this.OnAcceptLicenseAgreementControlPropertyChanged;
            this.Label = "Evaluation";
            this.Caption = process.LicenseManager.Resources.TryHighestEditionDescription;
            this.NextButtonEnabled = false;
        }
    }

    public partial class LicenseErrorPage
    {
        public LicenseErrorPage( IWizardController controller, string errorMessage )
            : base( controller )
        {
            this.InitializeComponent();
            this.Label = "Error";
            this.Caption = errorMessage ?? "The license could not be registered.";
            this.IsFinal = true;
        }
    }

    public partial class LicenseCompletedPage
    {
        public LicenseCompletedPage( IWizardController controller )
            : base( controller )
        {
            this.InitializeComponent();
            this.Label = "Done";
            this.Caption = "Your license is registered.";
            this.IsFinal = true;
            this.BackButtonEnabled = false;
        }
    }

    /// <summary>What the error page of the licence registration shows (the address to write to for help).</summary>
    public static class LicenseErrorPageViewModel
    {
        public const string InfoEmail = "mailto:info@toolmaker.example";
    }

    /// <summary>What the last page of a licence registration shows: the licence registered.</summary>
    public sealed class LicenseCompletedPageViewModel
    {
        public static LicenseCompletedPageViewModel Instance { get; } = new LicenseCompletedPageViewModel();

        public string LicenseKey { get; private set; }

        public string LicenseProduct { get; private set; }

        public string Expiration { get; private set; }

        public Visibility AddLicensePageVisibility { get; private set; } = Visibility.Collapsed;

        public string StartUsingMessage => "You can start using " + this.LicenseProduct + " now.";

        public void Update( ILicense license )
        {
            this.LicenseKey = license.IsPrototype ? null : license.LicenseString;
            this.LicenseProduct = license.Description;
            this.Expiration = license.ValidTo?.ToString( "D" ) ?? "never";
            this.AddLicensePageVisibility = this.LicenseKey != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
