/*
 * Visual Studio menu command that runs the add-policy quick action on the whole solution. On
 * invocation it builds a quick-action context from the workspace's solution and awaits the base
 * class's add-policy routine. Status queries hide the command until the imported services have
 * initialized and the solution has at least one project.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using System;

namespace PostSharp.VisualStudio.View.MenuCommands.QuickActions
{
    [ThreadAffine]
    public sealed class AddPolicyToSolutionMenuCommand : AddPolicyMenuCommandBase
    {
        private readonly ImportedServices services;

        protected override async void OnInvoked( object sender, EventArgs e )
        {
            // Invocation does nothing while the services are uninitialized or no solution is
            // loaded.
            if ( this.services.IsInitialized )
            {
                var solution = this.services.PostSharpWorkspace.Solution;

                if ( solution != null )
                {
                    QuickActionContext context = this.services.QuickActionContextFactory.Create( solution );
                    await this.AddPolicyActionImplAsync( context );
                }
            }
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            if ( !this.services.IsInitialized )
            {
                this.Visible = false;
                return;
            }

            // A null solution makes the comparison null > 0, which is false, so the command is
            // hidden, just as with zero projects.
            var hasProjects = this.services.PostSharpWorkspace.Solution?.Projects.Count > 0;

            this.Visible = hasProjects;
        }

        private class ImportedServices : AsyncInitializedObject
        {
            [ImportService]
            public IPostSharpWorkspace PostSharpWorkspace { get; private set; }

            [ImportService]
            public IQuickActionContextFactory QuickActionContextFactory { get; private set; }
        }
    }
}
