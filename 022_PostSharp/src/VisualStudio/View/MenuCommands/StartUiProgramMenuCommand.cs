/*
 * A menu command that, when clicked, launches the UI program through UserSettings with arguments
 * and an elevation flag that are fixed at construction.
 */
namespace PostSharp.VisualStudio.View.MenuCommands
{
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk.User;
    using System;
    using System.ComponentModel.Design;

    [ThreadAffine]
    public sealed partial class StartUiProgramMenuCommand : StaticMenuCommandBase
    {
        readonly string arguments;
        readonly bool startWithElevation;

        public StartUiProgramMenuCommand(Guid commandSet, uint commandID, string arguments, bool startWithElevation)
            : base(commandSet, commandID)
        {
            // These fields are set after the base constructor has already created the command;
            // this works because OnInvoked reads them only when the command runs.
            this.arguments = arguments;
            this.startWithElevation = startWithElevation;
        }

        protected override void OnInvoked(object sender, EventArgs e) =>
            UserSettings.StartUiProgram(this.arguments, this.startWithElevation);
    }
}
