/*
 * Opens a web page through a child browser handler when the menu item is invoked, and disables the
 * item once a commercial license key is installed.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Licencing;
using System;

namespace PostSharp.VisualStudio.View.MenuCommands.Web
{
    [ThreadAffine]
    public sealed class PurchaseMenuCommand : DynamicMenuCommandBase
    {
        [Child]
        private OpenWebBrowserMenuCommandHandler handler;
        private readonly ImportedServices services;

        private class ImportedServices : AsyncInitializedObject
        {
            [ImportOptional( "LicensingService", SourceType = typeof( IVisualStudioComponentsServiceProvider ) )]
            public ILicensingService LicensingService { get; private set; }
        }

        /// <summary>
        /// Passes the sender and event arguments through unchanged, so the handler decides which
        /// page opens.
        /// </summary>
        protected override void OnInvoked( object sender, EventArgs e )
        {
            this.handler.OnOpenWebBrowserCommandInvoked( sender, e );
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            // Until the imported services finish asynchronous initialization, Enabled keeps
            // whatever value it already had.
            if( this.services.IsInitialized )
            {
                this.Enabled = !this.services.LicensingService.IsCommercialLicenseKeyInstalled;
            }
        }
    }
}
