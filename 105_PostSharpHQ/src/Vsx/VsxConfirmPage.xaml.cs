/*
 * A confirmation wizard page that shows exactly one of three panels from the VSX process plan:
 * upgrade when it must both install and uninstall, installed when it must only install, and
 * uninstall otherwise.
 */
using PostSharp.Patterns.Model;

namespace PostSharp.HQ.Vsx
{
    /// <summary>
    /// Interaction logic for VsxConfirmPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    internal partial class VsxConfirmPage
    {
        private readonly VsxProcess process;

        internal VsxConfirmPage( Wizard.IWizardController controller, VsxProcess process )
            : base( controller )
        {
            this.process = process;
            this.InitializeComponent();

            // All panels start collapsed, so the branch below only has to reveal one.
            this.upgradePanel.Visibility = System.Windows.Visibility.Collapsed;
            this.installedPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.uninstallPanel.Visibility = System.Windows.Visibility.Collapsed;


            if ( this.process.MustInstall )
            {
                if ( this.process.MustUninstall )
                    this.upgradePanel.Visibility = System.Windows.Visibility.Visible;
                else
                    this.installedPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
                this.uninstallPanel.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
