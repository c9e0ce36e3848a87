using System.Windows;
using System.Windows.Controls;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;

namespace PostSharp.HQ
{
    /// <summary>
    /// The page <see cref="MainWindow"/> opens on (the command line of <see cref="Program"/> picks it).
    /// </summary>
    public enum MainWindowInitialPage
    {
        Default,
        CeipOptions,
        License,
        NeedLicense,
        FirstSetup
    }

    /// <summary>
    /// The main window of the 2.1 HQ program, which no part holds: the shortest window with the pages that
    /// <see cref="Program"/> opens. General, CEIP and licence tabs; <see cref="MainWindowInitialPage.NeedLicense"/>
    /// and <see cref="MainWindowInitialPage.FirstSetup"/> run the setup wizard's flow of the same name over the licence tab.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly TabControl tabs = new TabControl();

        public MainWindow( MainWindowInitialPage initialPage )
        {
            this.Title = "PostSharp";
            this.Width = 640;
            this.Height = 480;
            this.Content = this.tabs;

            this.tabs.Items.Add( new TabItem { Header = "PostSharp", Content = new TextBlock { Text = "PostSharp " + PostSharp.Sdk.ApplicationInfo.Version, Margin = new Thickness( 12 ) } } );
            this.tabs.Items.Add( new TabItem { Header = "Customer Experience Improvement Program", Content = CreateCeipPage() } );
            this.tabs.Items.Add( new TabItem { Header = "License", Content = LicenseView } );

            switch ( initialPage )
            {
                case MainWindowInitialPage.CeipOptions:
                    this.tabs.SelectedIndex = 1;
                    break;

                case MainWindowInitialPage.License:
                    this.tabs.SelectedIndex = 2;
                    break;

                case MainWindowInitialPage.NeedLicense:
                case MainWindowInitialPage.FirstSetup:
                    this.tabs.SelectedIndex = 2;
                    var flow = initialPage == MainWindowInitialPage.NeedLicense ? SetupWizardFlow.NeedLicense : SetupWizardFlow.FirstSetup;
                    this.Loaded += ( sender, args ) => new SetupWizard( flow ) { Owner = this }.ShowDialog();
                    break;
            }
        }

        /// <summary>
        /// The licence page, which the setup wizard reads the current licence from.
        /// </summary>
        public static LicenseView LicenseView { get; } = new LicenseView();

        private static StackPanel CreateCeipPage()
        {
            var page = new StackPanel { Margin = new Thickness( 12 ) };
            var join = new CheckBox { Content = "Send usage data and error reports", IsChecked = UserSettings.UsageReportingAction == ReportingAction.Yes };
            join.Click += ( sender, args ) =>
            {
                var action = join.IsChecked == true ? ReportingAction.Yes : ReportingAction.No;
                UserSettings.UsageReportingAction = action;
                UserSettings.ErrorReportingAction = action;
            };
            page.Children.Add( join );
            return page;
        }
    }

    /// <summary>
    /// The licence page of <see cref="MainWindow"/>: the licence key in force and a button to register another.
    /// </summary>
    public class LicenseView : StackPanel
    {
        public LicenseView()
        {
            this.Margin = new Thickness( 12 );
            this.Children.Add( new TextBlock { Text = UserLicenseManager.CurrentUserLicenseKey ?? UserLicenseManager.AllUsersLicenseKey ?? "No license is registered." } );
            var register = new Button { Content = "Register a license" };
            register.Click += ( sender, args ) => new SetupWizard( SetupWizardFlow.RegisterLicense ) { Owner = Window.GetWindow( this ) }.ShowDialog();
            this.Children.Add( register );
        }

        /// <summary>
        /// The licence manager of the user (null until the licensing layer made one).
        /// </summary>
        public UserLicenseManager LicenseManager => UserLicenseManager.Current;
    }

    /// <summary>
    /// The flows of <see cref="SetupWizard"/>, the page it starts on.
    /// </summary>
    public enum SetupWizardFlow
    {
        NeedLicense,
        RegisterLicense,
        StartEvaluationPeriod,
        InstallVsx,
        FirstSetup
    }
}
