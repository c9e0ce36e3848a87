/*
 * Runs a wizard that installs the Visual Studio extension. Clicking install first checks for an
 * existing extension. If the current one is present, an error is shown. If the 2.0 one is present,
 * an msiexec command line that removes its locally installed features is built and the uninstall
 * page is shown. That page runs msiexec, and when the process exits the check is repeated on the
 * UI thread, with installation following if it passes. Declining records that the question should
 * not be asked again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using ActiproSoftware.Windows.Controls.Wizard;
using PostSharp.Sdk.User;

namespace PostSharp.UI
{
    public partial class InstallVsxWindow
    {
        /// <summary>
        /// Arguments for msiexec, set in CheckVsxInstallation and read when the uninstall button is
        /// clicked.
        /// </summary>
        private string msiCommandLine;
        /// <summary>
        /// The running msiexec process, disposed in OnProcessExit.
        /// </summary>
        private Process process;

        public InstallVsxWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns true only when no extension is found. Every false path has already switched the
        /// wizard, either to the error page or to the uninstall page.
        /// </summary>
        private bool CheckVsxInstallation()
        {
            var existingVersion = VsxInstaller.GetInstalledVsx();
            if (existingVersion != null)
            {
                this.SetError("The Visual Studio Extension is already installed.");
                return false;
            }
            
            // Reached only when the current extension is absent; then the 2.0 extension is
            // queried.
            var oldVersion = VsxInstaller.GetInstalledVsx("2.0");
            if ( oldVersion != null )
            {
                this.msiCommandLine = GetRemovePreviousFeaturesCommand();
                // Null means no candidate feature is installed locally, so there is nothing to
                // remove automatically.
                if ( this.msiCommandLine != null )
                {
                    this.wizard.SelectedPage = this.uninstallVsxPage;
                    return false;
                }
                else
                {
                    SetError( "The Visual Studio Extension of PostSharp 2.0 must be uninstalled before the one of PostSharp 2.1 can be installed." );
                    return false;
                }
            }

            return true;
        }

        private void InstallButton_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            if ( !CheckVsxInstallation() )
                return;

            DoInstall();
        }

        /// <summary>
        /// Any exception from the installer is shown on the error page with its message. Only
        /// success reaches the finish page.
        /// </summary>
        private void DoInstall()
        {
            try
            {
                VsxInstaller.Install();
            }
            catch (Exception e)
            {
                this.SetError(e.Message);
                return;
            }

            this.wizard.SelectedPage = this.finishPage;
        }

        private void SetError(string text)
        {
           this.errorTextBlock.Text = text;
            this.wizard.SelectedPage = this.errorPage;
        }

        private void NoButton_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // Records that the install question should not be asked again, whereas Later only
            // closes the window.
            UserSettings.SetInstallVsxAskQuestion( false );
            this.Close();
        }

        private void LaterButton_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            this.Close();
        }

        /// <summary>
        /// Return values of MsiQueryFeatureState. Only INSTALLSTATE_LOCAL is tested in this class.
        /// </summary>
        private enum INSTALLSTATE : int
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,  // use default, local or source
        }

        /// <summary>
        /// Each key is passed to MsiGetProductCode as a component code, and each value is used as
        /// the feature name. Features installed on the local drive are joined with commas. For
        /// example, if both are local the result is "/i &lt;code&gt;
        /// REMOVE=VisualStudio2008Package,VisualStudio2010Vsix /qb", where &lt;code&gt; is the text
        /// left in productCode by the last successful lookup. Returns null when no feature
        /// qualifies.
        /// </summary>
        static string GetRemovePreviousFeaturesCommand()
        {
            Dictionary<string, string> candidates = new Dictionary<string, string>
                {
                    {"{B118E11E-52BB-43C6-9E88-0A0E5011AA13}", "VisualStudio2008Package"},
                    {"{FFA1931B-9A2E-410F-BCEF-7A8B66517B4F}", "VisualStudio2010Vsix"}
                };

            StringBuilder productCode = new StringBuilder(39);
            string productCodesString = "";

            foreach (KeyValuePair<string, string> candidate in candidates)
            {
                // Zero is the success code; any other return skips the candidate.
                if (MsiGetProductCode(candidate.Key, productCode) == 0)
                {
                    INSTALLSTATE state = MsiQueryFeatureState(productCode.ToString(), candidate.Value);
                    if (state == INSTALLSTATE.INSTALLSTATE_LOCAL)
                    {
                        if (productCodesString != "")
                            productCodesString += ",";

                        productCodesString += candidate.Value;
                    }
                }
            }
            
            if (productCodesString != "")
            {
               return string.Format("/i {0} REMOVE={1} /qb", productCode, productCodesString);
            }
            else
                return null;
        }

        [DllImport(@"msi.dll", CharSet = CharSet.Unicode)]
        private static extern INSTALLSTATE MsiQueryFeatureState([MarshalAs(UnmanagedType.LPWStr)] string szProduct, [MarshalAs(UnmanagedType.LPWStr)] string szFeature);

        [DllImport(@"msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductCode(string szComponent, [Out] StringBuilder lpProductBuf);

        private void uninstallVsxButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so that msiexec is not started again while it runs; it is re-enabled in
            // OnProcessExitSync.
            this.uninstallVsxButton.IsEnabled = false;
            ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe" ),
                    Arguments = this.msiCommandLine,
                    UseShellExecute = false
                };

            this.process = Process.Start(startInfo);
            // The handler is attached and events are enabled before HasExited is checked, so a
            // process that already finished still reaches OnProcessExit.
            this.process.Exited +=OnProcessExit;
            this.process.EnableRaisingEvents = true;
            if (this.process.HasExited)
                this.OnProcessExit(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exited is raised on a worker thread, so the UI work is marshalled through
        /// Dispatcher.Invoke.
        /// </summary>
        void OnProcessExit(object sender, EventArgs eventArgs)
        {
            this.process.Dispose();
            this.Dispatcher.Invoke(new Action(OnProcessExitSync));
        }

        void OnProcessExitSync()
        {
            this.uninstallVsxButton.IsEnabled = true;
            // Repeats the check after msiexec. If the old extension is still detected, the
            // uninstall or error page is shown instead of installing.
            if ( CheckVsxInstallation() )
                DoInstall();
        }
    }
}
