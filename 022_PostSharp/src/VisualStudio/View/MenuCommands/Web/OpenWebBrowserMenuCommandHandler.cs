/*
 * Keeps a URL, campaign and optional query string fixed at construction, and opens them through
 * WebBrowser.OpenUrl whenever the attached menu command fires.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using System;
using System.Runtime.InteropServices;

#pragma warning disable S1075

namespace PostSharp.VisualStudio.View.MenuCommands.Web
{
    [Immutable]
    public sealed class OpenWebBrowserMenuCommandHandler
    {
        private readonly string url;
        private readonly string queryStringParameters;
        private readonly string campaign;

        /// <summary>
        /// The signature fits EventHandler, so this can be attached to a menu command; sender and e
        /// are ignored.
        /// </summary>
        public void OnOpenWebBrowserCommandInvoked( object sender, EventArgs e )
        {
            WebBrowser.OpenUrl( this.url, this.campaign, this.queryStringParameters );
        }

        /// <summary>
        /// Because of [Optional], callers may omit queryStringParameters.
        /// </summary>
        public OpenWebBrowserMenuCommandHandler( string url, string campaign, [Optional] string queryStringParameters )
        {
            this.url = url;
            this.queryStringParameters = queryStringParameters;
            this.campaign = campaign;
        }
    }
}
