using System.Windows;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Licensing;

namespace PostSharp.Settings
{
    /// <summary>
    /// The page that <see cref="MainWindow"/> shows first.
    /// </summary>
    public enum MainWindowInitialPage
    {
        Default,
        License
    }

    /// <summary>
    /// The main window of the settings program (what <c>ProgramUi.OpenMainWindow</c> opens): the telemetry options and
    /// the licences (119's controls), the page given first. No part holds the window of this line (034's is a skeleton
    /// of 6.7.7 around controls of its own); written from its callers, as the shortest window that holds their pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ProductLicensingControl licensingControl;

        public MainWindow( MainWindowInitialPage initialPage )
        {
            this.InitializeComponent();

            this.generalTab.Content = new TelemetryOptionsControl();
            this.licenseTab.Content = this.licensingControl = new ProductLicensingControl();
            this.tabs.SelectedItem = initialPage == MainWindowInitialPage.License ? this.licenseTab : this.generalTab;
        }

        private void OnOkClicked( object sender, RoutedEventArgs e )
        {
            this.licensingControl.SaveSettings();
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>The licences control of 119 (whose constructor is for derived controls) with no product customization.</summary>
        private sealed class ProductLicensingControl : LicensingControl
        {
            public ProductLicensingControl()
                : base( LicenseRegistrationProcessCustomizations.Empty )
            {
            }
        }
    }
}
