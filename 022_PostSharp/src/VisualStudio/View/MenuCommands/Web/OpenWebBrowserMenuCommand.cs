using PostSharp.Patterns.Aop;
using PostSharp.Patterns.ApplicationServices;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Synchronization;
using PostSharp.PlatformServices;
using PostSharp.Serialization;
using PostSharp.VisualStudio.ObjectModel;
using System;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.View.MenuCommands.Web
{
    [ThreadAffine]
    public sealed class OpenWebBrowserMenuCommand : StaticMenuCommandBase
    {
        [Child]
        private OpenWebBrowserMenuCommandHandler handler;

        protected override void OnInvoked(object sender, EventArgs e)
        {
            this.handler.OnOpenWebBrowserCommandInvoked(sender, e);
        }
    }
}
