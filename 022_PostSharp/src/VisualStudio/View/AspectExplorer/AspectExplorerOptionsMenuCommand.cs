/*
 * Drives a menu command from aspect explorer options through two delegates. Before the menu shows
 * it, the status delegate may set its check mark from the current options. When it is invoked, the
 * action delegate changes the options returned by GetEditable, and those are then saved. Both
 * paths do nothing until the imported services report they are initialized.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.View.MenuCommands;
using System;
using System.ComponentModel.Design;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine]
    public sealed partial class AspectExplorerOptionsMenuCommand : DynamicMenuCommandBase
    {
        private readonly ExecuteCommandHandler executeCommandHandler;
        private readonly GetCommandStatusHandler getCommandStatusCallback;
        private readonly ImportedServices services;

        protected override void OnInvoked( object sender, EventArgs e )
        {
            if ( this.services.IsInitialized )
            {
                IAspectExplorerOptions options = (IAspectExplorerOptions) this.services.AspectExplorerOptions.GetEditable();
                this.executeCommandHandler( options );
                // Save runs after the handler so the handler's changes are kept.
                options.Save();
            }
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            if ( this.services.IsInitialized )
            {
                var status = this.getCommandStatusCallback( this.services.AspectExplorerOptions );

                // A null status leaves the Checked state as it was.
                if ( status != null )
                {
                    ((MenuCommand) sender).Checked = status.Value;
                }
            }
        }

        public delegate void ExecuteCommandHandler( IAspectExplorerOptions options );

        public delegate bool? GetCommandStatusHandler( IAspectExplorerOptions options );

        private class ImportedServices : AsyncInitializedObject
        {
            public IAspectExplorerOptions AspectExplorerOptions { get; private set; }
        }
    }
}
