/*
 * Adds a menu command that applies a policy to the project selected in the IDE, and shows the
 * command only while a project is selected. Both handlers check that the nested service holder
 * reports it is initialized before using any of its services.
 */
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.MenuCommands.QuickActions
{
    [ThreadAffine]
    
    public sealed class AddPolicyToProjectMenuCommand : AddPolicyMenuCommandBase
    {
        /// <summary>
        /// The holder's properties have private setters, so only the nested class can populate
        /// them; IsInitialized is checked before each use.
        /// </summary>
        private readonly ImportedServices services = new ImportedServices();

        private class ImportedServices : AsyncInitializedObject
        {
            public ISelectionService SelectionService { get; private set;}
            public IQuickActionContextFactory QuickActionContextFactory { get; private set;}
        }

        protected override async void OnInvoked( object sender, EventArgs e )
        {
            // Clicks that arrive before the services are ready, or while no project is selected,
            // end here with no effect.
            if ( !this.services.IsInitialized )
                return;

            var project = this.services.SelectionService.GetSelectedProject();
            if (project == null)
                return;

            var context = this.services.QuickActionContextFactory.Create(project);

            await this.AddPolicyActionImplAsync(context);
        }

        protected override void OnBeforeStatusQueried( object sender, EventArgs e )
        {
            if ( !this.services.IsInitialized )
            {
                // The command stays hidden until the services are ready, so it is only offered
                // once the selection service can be queried.
                this.Visible = false;
                return;
            }

            PsProjectInfo selectedProject = this.services.SelectionService.GetSelectedProject();

            this.Visible = selectedProject != null;
        }
    }
}
