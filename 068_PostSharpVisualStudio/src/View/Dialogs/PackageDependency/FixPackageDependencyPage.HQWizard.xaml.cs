/*
 * Wizard page whose checkbox records on the shared process whether dependency verification is
 * turned off. Checking it sets the flag and disables Next; unchecking clears the flag and enables
 * Next again.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Configuration;
using PostSharp.VisualStudio.Documentation;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Dialogs.PackageDependency
{
    [NotifyPropertyChanged]
    public partial class FixPackageDependencyPage : WizardPage
    {
        /// <summary>
        /// Same process object passed to the base page, kept so the handlers can write the flag.
        /// </summary>
        private readonly FixPackageDependencyProcess process;

        internal FixPackageDependencyPage( IWizardController controller, FixPackageDependencyProcess process )
            : base( controller, process )
        {
            this.process = process;
            this.InitializeComponent();
        }

        private void DependencyVerificationDisabledCheckBox_OnChecked( object sender, RoutedEventArgs e )
        {
            this.process.DepencencyVerificationDisabled = true;
            // While verification is off, Next stays disabled and the wizard cannot advance from
            // this page.
            this.NextButtonEnabled = false;
            
        }

        private void DependencyVerificationDisabledCheckBox_OnUnchecked( object sender, RoutedEventArgs e )
        {
            this.process.DepencencyVerificationDisabled = false;
            this.NextButtonEnabled = true;
        }
    }
}
