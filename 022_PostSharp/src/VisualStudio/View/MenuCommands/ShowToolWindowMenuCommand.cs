/*
 * Defines a menu command that, when invoked, opens the tool window of type TToolWindow through a
 * window manager that is obtained asynchronously.
 */
using System;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View.MenuCommands
{
    [ThreadAffine]
    public sealed class ShowToolWindowMenuCommand<TToolWindow> : StaticMenuCommandBase
        where TToolWindow : ToolWindowPane
    {
        private AsyncRef<ToolWindowManager> ToolWindowManager { get; set; }

        protected async override void OnInvoked(object sender, EventArgs e)
        {
            // The outer await first gets the manager, cancelled if the application is closing; the
            // inner await then shows the window.
            await (await this.ToolWindowManager.GetValueAsync(PostSharp.Settings.ApplicationClosingCancellation.Token)).ShowToolWindowAsync<TToolWindow>();
        }
    }
}
