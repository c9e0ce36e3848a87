/*
 * Registers a quick-action rule whose single action groups the other architecture-category quick
 * actions under one selectable entry. MEF imports the provider and the context evaluator into the
 * rule. The nested action reads them back through its owning rule when it builds its choices for a
 * context.
 */
using PostSharp.Aspects.Dependencies;
using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export(typeof(IQuickActionRule))]
    [Freezable]
    internal sealed class AddConstraintActionDiagnostic : QuickActionRule
    {
        /// <summary>
        /// Wrapped in Lazy, so the provider is resolved only when the nested action first reads
        /// Value in GetActions.
        /// </summary>
        [Import]
        [Reference]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Import]
        [Reference]
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;

        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new AddConstraintAction(this));
        }

        [Freezable]
        private class AddConstraintAction : SelectActionAction
        {
            public AddConstraintAction(AddConstraintActionDiagnostic rule) : base(rule)
            {
            }

            protected override IEnumerable<IQuickActionInstance> GetActions(QuickActionContext context)
            {
                var rule = (AddConstraintActionDiagnostic)this.Rule;


                // Keeps architecture actions but drops this action's own type, so the group never
                // lists itself among its choices.
                Predicate<IQuickAction> predicate = (IQuickAction action) =>
                {
                    return action.Category == QuickActionCategory.Architecture &&
                                action.GetType() != typeof(AddConstraintAction);
                };

                // Passing CancellationToken.None means this lookup cannot be cancelled once it
                // starts.
                var actions = rule.quickActionProvider.Value.GetActions
                    (rule.quickActionContextEvaluator, context, CancellationToken.None, predicate);

                return actions.CreateInstances(context, null);
            }
        }
    }
}
