/*
 * Wizard page offering two routes through a shared registration process: an evaluation button, or
 * an acknowledgement checkbox that enables Next and lets OnNext branch to the express registration
 * form.
 */
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Wizard;
using MessageBox = System.Windows.MessageBox;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ExpressWarningPage : WizardPage
    {
        [Reference] private RegisterLicenseProcess process;

        /// <summary>
        /// Recomputed from the helper on every read, so it is excluded from automatic change
        /// notification; it is false only once the evaluation period has been terminated.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public bool CanStartEvaluation
            => LicenseRegistrationHelper.GetEvaluationPeriodStatus() !=
               EvaluationPeriodStatus.EvaluationTerminated;

        private void NoCheckBox_OnClick( object sender, RoutedEventArgs e )
        {
            // enables next button when acknowledge checkbox is checked
            this.NextButtonEnabled = this.noCheckBox.IsChecked.GetValueOrDefault();
        }

        private void EvaluateButton_OnClick( object sender, RoutedEventArgs e )
        {
            this.process.BranchToEvaluation( this.Controller );
        }

        /// <summary>
        /// With the box unchecked, no branch is taken here.
        /// </summary>
        public override void OnNext()
        {
            // branch to express registration form if acknowledge checkbox is checked
            if ( this.noCheckBox.IsChecked.GetValueOrDefault() )
            {
                this.process.BranchToRegisterExpressRegistrationForm( this.Controller );
            }
        }
    }
}
