/*
 * Handles the package's menu commands for web links, the options page and adding policies. Each
 * link command opens a fixed address from Links in the web browser. Query-status handlers run
 * before a menu item is shown and decide whether the purchase and add-policy items are enabled or
 * visible, based on licensing state and the workspace's project model. The solution-level
 * add-policy action wraps the current solution in a quick-action context and passes it to the
 * shared async implementation.
 */
using System;
using System.ComponentModel.Design;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.Options.General;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : global::Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents, IAttachable, IThreadAware
    {
        /// <summary>
        /// The seven link handlers differ only in which Links entry they open.
        /// </summary>
        private void OnOpenCommercialSupportCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.CommercialSupport, "Menu");
        }

        private void OnPurchaseCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.Purchase, "Menu");
        }

        private void OnOpenFollowOnTwitterCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.FollowOnTwitter, "Menu");
        }

        private void OnOpenSendSmileCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.SendSmile, "Menu");
        }

        private void OnOpenSendFrownCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.SendFrown, "Menu");
        }

        private void OnOpenSendFacepalmCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.SendFacepalm, "Menu");
        }

        private void OnOpenUserVoiceCommand(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.UserVoice, "Menu");
        }

        private void OnBeforeStatusPurchaseCommand(object sender,EventArgs e)
        {
            var menuItem = (OleMenuCommand)sender;
            if (menuItem != null)
            {
                // Purchase is enabled only while the license is an evaluation, and disabled
                // otherwise.
                menuItem.Enabled = this.services.LicensingService.IsEvaluation;
            }
        }

        private void OnOpenOptionDialogCommand(object sender, EventArgs e)
        {
            this.ShowOptionPage(typeof(GeneralOptionsPage));
        }

        private void QueryStatusForAddPolicyToSolutionAction(object sender, EventArgs e)
        {
            OleMenuCommand menuCommand = (OleMenuCommand) sender;
            bool isSupported = false;

            // Each DTE project is looked up in the workspace model, and the first supported one
            // ends the search. An empty solution, or one with no supported project, hides the
            // item.
            foreach (Project project in this.dte.Solution.Projects)
            {
                PsProjectInfo psProject = this.services.WorkspaceService.Solution.Projects[project];
                if (psProject != null && psProject.IsSupported)
                {
                    isSupported = true;
                    break;
                }
            }

            menuCommand.Visible = isSupported;

        }

        private void QueryStatusForAddPolicyToProjectAction(object sender, EventArgs e)
        {
            OleMenuCommand menuCommand = (OleMenuCommand) sender;
            if (menuCommand != null)
            {
                var psProject = this.GetSelectedProject();

                // The item is hidden when no project is selected or the selected project is not
                // supported.
                menuCommand.Visible = psProject != null && psProject.IsSupported;
            }
        }

        private void AddPolicyToSolutionAction(object sender, EventArgs e)
        {
            PsSolutionInfo solution = this.services.WorkspaceService.Solution;

            // With no solution in the workspace model, the command does nothing.
            if (solution != null)
            {
                QuickActionContext context = this.services.QuickActionContextFactory.Create(solution);

                AddPolicyActionImplAsync(context);
            }
        }
    }
}
