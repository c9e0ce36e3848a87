/*
 * Wizard page warning about the Express edition. The user either branches to evaluation, or ticks
 * the check box and goes on to the Express registration form. Both paths go through the shared
 * registration process.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ExpressWarningPage
    {
        [Reference] private RegisterLicenseProcess process;

        /// <summary>
        /// Recomputed on every read from the evaluation-period status. Only an Expired status
        /// blocks evaluation.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public bool CanStartEvaluation
            => LicenseRegistrationHelper.GetEvaluationPeriodStatus() !=
               LicenseRegistrationHelper.EvaluationPeriodStatus.Expired;

        private void NoCheckBox_OnClick( object sender, RoutedEventArgs e )
        {
            // A null (indeterminate) check state counts as unchecked.
            this.NextButtonEnabled = noCheckBox.IsChecked.GetValueOrDefault();
        }

        private async void EvaluateButton_OnClick( object sender, RoutedEventArgs e )
        {
            await this.process.BranchToEvaluationAsync( this.Controller );
        }

        public async override Task OnNextAsync()
        {
            // Moving next with the box unchecked leaves the wizard on this page.
            if ( this.noCheckBox.IsChecked == true )
            {
                await this.process.BranchToRegisterExpressRegistrationFormAsync( this.Controller );
            }
        }
    }
}
