/*
 * Page of a licensing wizard whose four buttons each pass the wizard's Controller to a different
 * branch method on the shared LicenseProcess. Which path the user picks decides which branch runs;
 * the page itself keeps no other state.
 */
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Licensing
{
    /// <summary>
    /// Interaction logic for LicenseActionPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LicenseActionPage
    {
        /// <summary>
        /// Shared process object that the branch methods act on; each button handler only forwards
        /// to it.
        /// </summary>
        [Reference] private readonly LicenseProcess process;

        private void StartEvaluationButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.process.BranchToEvaluation( this.Controller );
        }

        private void NoLicenseButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            this.process.BranchToRegisterAnonymousLicense( this.Controller );
        }

        private void RegisterLicenseButton_OnClick( object sender, RoutedEventArgs e )
        {
            this.process.BranchToRegisterLicense( this.Controller );
        }

        private void RegisterExpressButton_OnClick( object sender, RoutedEventArgs e )
        {
            this.process.BranchToRegisterExpress( this.Controller );
        }
    }
}
