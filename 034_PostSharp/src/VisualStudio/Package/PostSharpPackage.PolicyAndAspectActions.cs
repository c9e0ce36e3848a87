/*
 * Handles three package commands: hiding the assistant tool window, letting the user pick a policy
 * to add to the project, and adding an aspect at the caret. For policies, rules from the
 * quick-action provider are kept only if they pass a target-flag mask and an async eligibility
 * check. Their actions are then turned into instances and handed to a selection process. That
 * process ends in either a warning message box or a modal wizard. Each async service call receives
 * the package's disposal token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        private async Task HideAssistantWindowAsync()
        {
            // The tool window manager is obtained asynchronously before it can hide the window.
            var toolWindowManager = await this.toolWindowManager.GetValueAsync();
            await toolWindowManager.HideToolWindowAsync<AssistantToolWindow>();
        }

        private async Task AddPolicyActionImplAsync( QuickActionContext context )
        {
            var quickActions = new List<IQuickAction>();

            foreach ( var quickActionRule in this.services.QuickActionProvider.Rules )
            {
                // The && short-circuits, so the async evaluator is awaited only for rules whose
                // AcceptableTargets share at least one bit with the mask.
                bool isEligible = (quickActionRule.AcceptableTargets & (MulticastTargets) 18432) != 0 &&
                                  await this.services.QuickActionContextEvaluator.IsEligibleAsync( context, quickActionRule, this.DisposalToken );

                if ( isEligible )
                {
                    // Every action of an eligible rule is added, and actions repeated across rules
                    // are not deduplicated here.
                    quickActions.AddRange( quickActionRule.Actions );
                }
            }

            var instances = await quickActions.CreateInstancesAsync( context, this.DisposalToken );

            var selectActionProcess = new SelectActionProcess(
                context,
                instances.Cast<QuickActionInstance>(),
                new SelectActionOptions( "Select policy", "Select a policy", "Select the policy that will be added to the project." ) );

            // The count comes from the selection process's list rather than from the raw
            // instances.
            if ( selectActionProcess.QuickActions.Count == 0 )
            {
                // ShowMessageBox needs the GUID by ref. If the shell service is unavailable, the
                // null-conditional skips the warning entirely.
                Guid clsid = new Guid();

                (this.syncServiceProvider.GetService( typeof(SVsUIShell) ) as IVsUIShell)?.ShowMessageBox(
                    0,
                    ref clsid,
                    "PostSharp",
                    "There is no policy that can be added to this project.",
                    null,
                    0,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_WARNING,
                    1,
                    out _ );
            }
            else
            {
                var process = new ProgressProcess( selectActionProcess, true, true );

                var window = new VsWizardWindow(
                    selectActionProcess,
                    process )
                {
                    Title = "Add PostSharp policy"
                };

                // ShowDialog blocks until the wizard closes.
                window.ShowDialog();
            }
        }

        private async Task AddAspectActionAsync()
        {
            var documentInfo = this.GetActiveDocumentInfo();

            // With no active document the command returns without any message.
            if ( documentInfo == null )
                return;

            await this.services.AddAspectService.AddAspectToCaretPositionAsync( documentInfo, this.DisposalToken );
        }
    }
}
