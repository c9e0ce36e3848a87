/*
 * Builds a plain MenuCommand that only handles clicks and gets no status-query callback, so
 * Visible and Enabled keep whatever values the owner sets.
 */
namespace PostSharp.VisualStudio.View.MenuCommands
{
    using PostSharp.Patterns.Threading;
    using System;
    using System.ComponentModel.Design;

    [ThreadAffine]
    public abstract class StaticMenuCommandBase : MenuCommandBase
    {
        protected StaticMenuCommandBase(Guid commandSet, uint commandID)
            : base(commandSet, commandID)
        {
        }

        protected abstract void OnInvoked(object sender, EventArgs e);

        protected sealed override MenuCommand CreateMenuCommand(CommandID commandID) => new MenuCommand(
            this.OnInvoked,
            commandID);
    }
}
