/*
 * Wraps one Visual Studio MenuCommand. The constructor asks the subclass to build the command,
 * Visible and Enabled forward to it, and Register adds it to an OleMenuCommandService. The
 * extension method lets callers write mcs.AddCommand(wrapper), just as they would for a plain
 * MenuCommand.
 */
namespace PostSharp.VisualStudio.View.MenuCommands
{
   using Microsoft.VisualStudio.Shell;
   using PostSharp.Patterns.Model;
   using PostSharp.Patterns.Threading;
   using System;
   using System.ComponentModel.Design;

    [ThreadAffine]
    public abstract partial class MenuCommandBase : IAttachable
    {
        protected readonly MenuCommand menuCommand;

        protected MenuCommandBase(Guid commandSet, uint commandID)
        {
            // This virtual call runs before any subclass constructor body, so an override must not
            // read fields that the subclass sets itself.
            this.menuCommand = this.CreateMenuCommand(new CommandID(commandSet, (int)commandID));
        }

        protected abstract MenuCommand CreateMenuCommand(CommandID commandID);

        public bool Visible
        {
            get => this.menuCommand.Visible;
            set => this.menuCommand.Visible = value;
        }

        public bool Enabled
        {
            get => this.menuCommand.Enabled;
            set => this.menuCommand.Enabled = value;
        }

        public void Register(OleMenuCommandService mcs) => mcs.AddCommand(this.menuCommand);
    }

    public static class OleMenuCommandServiceExtensions
    {
        public static void AddCommand(this OleMenuCommandService mcs, MenuCommandBase menuCommand) =>
            menuCommand.Register(mcs);
    }
}
