/*
 * Code-behind for a licensing page: its two buttons pass the page's Controller to the shared
 * license process to take the no-license or register-license branch, and its two links open
 * license offer pages in a browser.
 */
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    partial class LicenseActionPage
    {
        /// <summary>
        /// Both button handlers rely on this process and do no branching themselves.
        /// </summary>
        [Reference] private readonly LicenseProcess process;

        /// <summary>
        /// The handler is dispatched to the UI thread, as the page is thread-affine.
        /// </summary>
        [MainThread]
        private async void NoLicenseButton_OnClick( object sender, RoutedEventArgs routedEventArgs )
        {
            await this.process.BranchToNoLicenseAsync( this.Controller );
        }

        [MainThread]
        private async void RegisterLicenseButton_OnClick( object sender, RoutedEventArgs e )
        {
            await this.process.BranchToRegisterLicenseAsync( this.Controller );
        }

        void GetFreeHyperLink( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.GetPostSharpCommunityLicense, "options" );
        }
        
        void GetUltimateHyperLink( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.GetPostSharpUltimateTrial, "options" );
        }


    }
}
