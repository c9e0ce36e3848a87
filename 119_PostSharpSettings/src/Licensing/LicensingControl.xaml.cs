/*
 * Hosts the licensing settings page by building one LicenseManagerView as its data context and
 * forwarding activation, reload and save requests to it; the view is disposed on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class LicensingControl : UserControl
    {
        private readonly LicenseManagerView view;

        protected LicensingControl(LicenseRegistrationProcessCustomizations customizations)
        {
            // Set before InitializeComponent so the markup's bindings find the view as it loads.
            this.DataContext = this.view = new(this, customizations);
            // High contrast mode uses the system window brush instead of fixed WhiteSmoke.
            this.TileBrush = SystemParameters.HighContrast ? SystemColors.WindowBrush : Brushes.WhiteSmoke;

            this.InitializeComponent();
            this.Unloaded += this.OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.view.Dispose();
        }

        public Brush TileBrush { get; set; }

        public void OnActivated()
        {
            // Refreshes exactly as ReloadSettings does.
            this.view.Update(true);
        }

        public void ReloadSettings()
        {
            this.view.Update(true);
        }

        public void SaveSettings()
        {
            this.view.SaveSettings();
        }
    }
}
