/*
 * Menu command that passes each invocation, with its sender and arguments unchanged, to a handler
 * held in a field.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using System;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.View.MenuCommands.Web
{
    [ThreadAffine]
    public sealed partial class OpenWebBrowserMenuCommand : StaticMenuCommandBase
    {
        /// <summary>
        /// The handler is marked as a child of this command in the PostSharp object model.
        /// </summary>
        [Child]
        private OpenWebBrowserMenuCommandHandler handler;

        protected override void OnInvoked(object sender, EventArgs e)
        {
            // There is no null check here, so the handler must be assigned before the command is
            // invoked.
            this.handler.OnOpenWebBrowserCommandInvoked(sender, e);
        }
    }
}
