/*
 * A WPF settings window that hosts the licensing, compiled-images, CEIP and problem-reporting
 * controls. The constructor loads the XAML, sets the icon and adjusts backgrounds for high
 * contrast. Loading the window reloads the licensing settings, and closing it saves the
 * compiled-image and licensing settings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Utils;
using PostSharp.Settings.CompiledImages;

namespace PostSharp.Settings
{

    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    [ThreadAffine]
    public partial class MainWindow : Window
    {
        private readonly MainWindowInitialPage initialPage;

        protected MainWindow( )
        {
            this.InitializeComponent();

            // Major version 6 or higher means Windows Vista or later; on older systems the window
            // keeps its default icon.
            if (Environment.OSVersion.Version.Major >= 6)
                this.Icon = Resources.CreatePostSharpIcon();

            // In high-contrast mode the hosted controls get transparent backgrounds, so the
            // system's high-contrast colors show through.
            if (SystemParameters.HighContrast)
            {
                this.licensingControl.Background = System.Windows.Media.Brushes.Transparent;
                this.compiledImagesControl.Background = System.Windows.Media.Brushes.Transparent;
                this.ceipOptionsControl.Background = System.Windows.Media.Brushes.Transparent;
                this.problemReportingOptionsControl.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        protected override void OnClosing( CancelEventArgs e )
        {
            this.compiledImagesControl.SaveProperties();
            this.licensingControl.SaveSettings();
        }

        private void OpenInitialPage( )
        {
            // Only License and CeipOptions expand a section; any other value leaves every expander
            // as it is.
            switch ( this.initialPage )
            {
                case MainWindowInitialPage.License:
                    this.licensingExpander.IsExpanded = true;
                    break;

                case MainWindowInitialPage.CeipOptions:
                    this.ceipExpander.IsExpanded = true;
                    break;
            }
        }

        private void MainWindow_OnLoaded( object sender, RoutedEventArgs e )
        {
            // The licensing control is reread each time the window loads.
            this.licensingControl.ReloadSettings();
        }
    }
}
