/*
 * Builds the shell command as an OleMenuCommand, so a subclass handles clicks and is also called
 * whenever the shell queries the command's status.
 */
namespace PostSharp.VisualStudio.View.MenuCommands
{
   using Microsoft.VisualStudio.Shell;
   using PostSharp.Patterns.Threading;
   using System;
   using System.ComponentModel.Design;

   [ThreadAffine]
    public abstract class DynamicMenuCommandBase : MenuCommandBase
    {
        protected DynamicMenuCommandBase(Guid commandSet, uint commandID)
            : base(commandSet, commandID)
        {
        }

        protected abstract void OnInvoked(object sender, EventArgs e);
        protected abstract void OnBeforeStatusQueried(object sender, EventArgs e);

        /// <summary>
        /// No change handler is passed, so status updates come only from OnBeforeStatusQueried,
        /// which can set Visible and Enabled before the menu is shown.
        /// </summary>
        protected sealed override MenuCommand CreateMenuCommand(CommandID commandID) => new OleMenuCommand(
            this.OnInvoked,
            null,
            OnBeforeStatusQueried,
            commandID);
    }
}
