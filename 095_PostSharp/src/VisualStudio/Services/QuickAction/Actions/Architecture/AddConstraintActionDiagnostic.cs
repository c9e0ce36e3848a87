/*
 * Registers a quick-action rule whose single action collects the other architecture-category quick
 * actions available in the current context and offers them as a list to choose from. The nested
 * action reaches back through its owning rule to use the rule's imported provider and filter
 * evaluator. Both imports must be filled by composition before any actions are requested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
	[Export(typeof(IQuickActionRule))]
	internal sealed class AddConstraintActionDiagnostic : QuickActionRule
	{
		[Import, Reference]
		private Lazy<QuickActionProvider> quickActionProvider;

		[Import, Reference]
		private IQuickActionContextFilterEvaluator quickActionContextEvaluator;

		[Freezable]
		private class AddConstraintAction : SelectActionAction
		{
			protected override IEnumerable<IQuickActionInstance> GetActions(QuickActionContext context)
			{
				var rule = (AddConstraintActionDiagnostic) this.Rule;

				// Matching by exact type leaves this action out of its own list; the lookup runs
				// with no cancellation, and the surviving actions become instances for the same
				// context.
				return rule.quickActionProvider.Value.GetActions(
						rule.quickActionContextEvaluator,
						context,
						CancellationToken.None,
						action => action.Category == QuickActionCategory.Architecture && action.GetType() != typeof(AddConstraintAction))
					.CreateInstances(context, null);
			}
		}

		protected override void PopulateActions(IList<IQuickAction> quickActions)
		{
			quickActions.Add(new AddConstraintAction(this));
		}
	}
}
