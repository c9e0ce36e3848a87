/*
 * Discovered through its MEF export, this rule contributes a single freezable
 * InternalConstraintAction, a CustomAttributeQuickAction subclass, and hands the rule itself to
 * that action.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
	[Export(typeof(IQuickActionRule))]
	internal sealed partial class InternalConstraintActionDiagnostic : ArchitectureConstraintActionRule
	{
		/// <summary>
		/// Leaves existing entries in the list untouched and adds exactly one action per call.
		/// </summary>
		protected override void PopulateActions( IList<IQuickAction> quickActions )
		{
			// Each call creates a new action object tied to this rule.
			quickActions.Add( new InternalConstraintAction( this ) );
		}

		[Freezable]
		private partial class InternalConstraintAction : CustomAttributeQuickAction
		{
		}
	}
}
