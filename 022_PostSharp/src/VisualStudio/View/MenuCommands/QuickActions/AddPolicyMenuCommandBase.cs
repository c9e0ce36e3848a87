/*
 * Gathers the policy quick actions that fit a context, lets the user pick one in a wizard, and
 * applies the choice through a progress step. Derived menu commands call AddPolicyActionImplAsync,
 * which relies on the two private properties holding a rule provider and an eligibility evaluator.
 * Any exception inside it is logged instead of being thrown.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.Services.EnvironmentService;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.VisualStudioProject;
using PostSharp.VisualStudio.View.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Extensibility;
using MethodExecutionArgs = PostSharp.Aspects.MethodExecutionArgs;

namespace PostSharp.VisualStudio.View.MenuCommands.QuickActions
{
    [ThreadAffine]
    public abstract class AddPolicyMenuCommandBase : DynamicMenuCommandBase
    {
        private IQuickActionContextFilterEvaluator QuickActionContextEvaluator { get; set; }

        private QuickActionProvider QuickActionProvider { get; set; }

        protected async Task AddPolicyActionImplAsync(QuickActionContext context)
        {
            try
            {
                var quickActions = new List<IQuickAction>();

                foreach (var rule in this.QuickActionProvider.Rules)
                {
                    // Bitwise test: a rule passes if its accepted targets share at least one flag
                    // with this fixed mask. Only rules that pass get the slower eligibility check.
                    if ((rule.AcceptableTargets & (MulticastTargets)18432) != default)
                    {
                        // Rules are checked one at a time, and each check gets the package
                        // disposal token so shutdown can cancel the wait.
                        var isEligible = await this.QuickActionContextEvaluator.IsEligibleAsync(context, rule, PostSharpPackage.Instance.DisposalToken);

                        if (isEligible)
                        {
                            // Every action of an eligible rule is added, so an action listed by
                            // two eligible rules appears twice.
                            quickActions.AddRange(rule.Actions);
                        }
                    }
                }
                // Instances are created for the same context only after all rules have been
                // checked.
                var quickActionInstances = await quickActions.CreateInstancesAsync(context, PostSharpPackage.Instance.DisposalToken);
                var selectActionProcess = new SelectActionProcess(context, quickActionInstances.Cast<QuickActionInstance>(), new SelectActionOptions("Select policy", "Select a policy", "Select the policy that will be added to the project."));
                // if empty show a warning dialog
                if (selectActionProcess.QuickActions.Count == 0)
                {
                    MessageBox.ShowWarnign($"There is no policy that can be added to this project.", "PostSharp");
                    // Returning here means no wizard opens when nothing is available.
                    return;
                }
                // The progress step takes the selection process so it can apply whatever the user
                // picked.
                var applyActionProcess = new Settings.Wizard.Progress.ProgressProcess(selectActionProcess, true, true);
                var wizardWindow = new VsWizardWindow(selectActionProcess, applyActionProcess) { Title = "Add PostSharp policy" };
                wizardWindow.ShowDialog();
            }
            catch (Exception e)
            {
                // Only the message and stack trace reach the activity log, and the user sees no
                // error dialog.
                PostSharpPackage.Instance.ActivityLogger.LogError(this, $"Exception: {e.Message}\r\n{e.StackTrace}");
            }
        }
    }
}
