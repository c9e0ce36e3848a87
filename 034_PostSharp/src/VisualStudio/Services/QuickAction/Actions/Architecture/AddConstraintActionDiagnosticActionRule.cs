/*
 * Collects the other quick actions in the architecture category and turns them into instances for
 * the current context. The nested action reaches the provider and the filter evaluator through the
 * rule that owns it.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using VSLangProj;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Immutable]
    internal sealed partial class AddConstraintActionDiagnosticActionRule : QuickActionRule
    {
        [Reference] 
        private QuickActionProvider quickActionProvider;
        [Reference] 
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;

        [Immutable]
        private partial class AddConstraintAction : SelectActionAction
        {
            protected override async ValueTask<IEnumerable<IQuickActionInstance>> GetActionsAsync(
                QuickActionContext context,
                CancellationToken cancellationToken)
            {
                // The cast assumes that this action's Rule is always the outer rule, which holds
                // both fields.
                var rule = (AddConstraintActionDiagnosticActionRule)this.Rule;

                // The first await gets the filtered actions and the second creates their
                // instances. The type check leaves this action out of its own list.
                return await (await rule.quickActionProvider.GetActionsAsync(
                            rule.quickActionContextEvaluator,
                            context,
                            action =>
                                action.Category == QuickActionCategory.Architecture
                                && action.GetType() != typeof(AddConstraintAction),
                            cancellationToken))
                    .CreateInstancesAsync(context, cancellationToken);
            }
        }
    }
}
