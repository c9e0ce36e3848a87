/*
 * Registers, through a composition export, an architecture-constraint quick-action rule that adds
 * exactly one freezable custom-attribute action to the list it is given, with the rule itself
 * passed in as that action's owner.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
	[Export(typeof(IQuickActionRule))]
	internal sealed partial class InternalImplementConstraintActionDiagnostic : ArchitectureConstraintActionRule
	{
		[Freezable]
		private partial class InternalImplementConstraintAction : CustomAttributeQuickAction
		{
		}

		protected override void PopulateActions(IList<IQuickAction> quickActions)
		{
			quickActions.Add((IQuickAction) new InternalImplementConstraintAction(this));
		}
	}
}
