/*
 * Code-behind for the About dialog. It exposes a shield icon and the version number for the XAML
 * to bind to, and it can uninstall the extension through VSIXInstaller after the user confirms.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.PlatformUI;
using PostSharp.HQ.Vsx;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Utils;
using HQVsxUtilities = PostSharp.HQ.Vsx.VsxUtilities;

namespace PostSharp.VisualStudio.View.Dialogs
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : DialogWindow
    {
        public AboutBox()
        {
            InitializeComponent();
            // Converts the system shield icon handle into a WPF image source. Int32Rect.Empty
            // takes the whole icon.
            this.ShieldIcon = Imaging.CreateBitmapSourceFromHIcon(
                System.Drawing.SystemIcons.Shield.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions() );
            // ShieldIcon has no change notification, so it is assigned before DataContext so that
            // bindings read the final value.
            this.DataContext = this;
        }

        public ImageSource ShieldIcon { get; private set; }

        public string Version
        {
            get { return ApplicationInfo.Version.ToString(); }
        }

        private void OnUninstallClick( object sender, RoutedEventArgs e )
        {
            if (
                MessageBox.Show( "Are you sure you want to uninstall PostSharp extension?", "PostSharp", MessageBoxButton.YesNo ) ==
                MessageBoxResult.Yes )
            {
                // Picks the tools variable for the running Visual Studio: vs100comntools on 2010,
                // otherwise vs110comntools. The installer is resolved relative to that directory,
                // and the quotes keep the path intact if it contains spaces.
                string vsixInstaller = ( DteHelpers.VS2010 ? "\"%vs100comntools%" : "\"%vs110comntools%" ) + @"..\IDE\VSIXInstaller.exe""";
                vsixInstaller = System.Environment.ExpandEnvironmentVariables( vsixInstaller );

                // Passes the extension's package identifier after /u:.
                Process process = Process.Start( vsixInstaller, "/a /u:" + HQVsxUtilities.OurVsxPackage );
                if ( process != null )
                {
                    // Blocks until the installer exits, and only then closes the dialog; if
                    // Process.Start returns null, it skips the wait.
                    process.WaitForExit();
                }

                this.Close();
            }
        }
    }
}
