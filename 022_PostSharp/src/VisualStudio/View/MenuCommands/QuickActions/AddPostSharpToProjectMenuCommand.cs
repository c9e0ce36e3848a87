/*
 * A context menu command offers to add PostSharp to the selected project, and is visible only when
 * its imported services have finished initializing, a project is selected, and that project does
 * not yet have PostSharp. Both handlers check the services' IsInitialized flag first, because the
 * selection and add-package services are unusable until initialization completes.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Packages;
using System;

namespace PostSharp.VisualStudio.View.MenuCommands.QuickActions
{
    [ThreadAffine]
    public class AddPostSharpToProjectMenuCommand : DynamicMenuCommandBase
    {
        private readonly ImportedServices services;

        protected override async void OnInvoked(object sender, EventArgs e)
        {
            if(!this.services.IsInitialized)
                return;

            MetricsUtilities.ReportFeatureUsage("AddPostSharpToProjectAction");

            PsProjectInfo? project = this.services.SelectionService.GetSelectedProject();
            if(project == null)
                return;

            // The package's disposal token lets the add operation be cancelled when the package is
            // disposed.
            await this.services.AddPostSharpService.AddPostSharpAsync( project, PostSharpPackage.Instance.DisposalToken );
        }

        /// <summary>
        /// Each failed check hides the command and returns early, so the command shows only when
        /// all three conditions hold.
        /// </summary>
        protected override void OnBeforeStatusQueried(object sender, EventArgs e)
        {
            if (!this.services.IsInitialized)
            {
                this.Visible = false;
                return;
            }

            PsProjectInfo? project = this.services.SelectionService.GetSelectedProject();
            if (project == null)
            {
                this.Visible = false;
                return;
            }

            if (this.services.AddPostSharpService.IsPostSharpInstalled( project ))
            {
                TraceUtility.TraceInformation("PostSharp already added to the selected project.");
                this.Visible = false;
                return;
            }

            TraceUtility.TraceInformation("PostSharp can be added to the selected project.");
            this.Visible = true;
        }

        /// <summary>
        /// The two service properties have private setters, so only this class can assign them.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            public ISelectionService SelectionService { get; private set; }
            public IAddPostSharpService AddPostSharpService { get; private set; }
        }
    }
}
