using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Extensibility.Caching;
using PostSharp.Extensibility.Tasks;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Context;
using PostSharp.VisualStudio.CustomAttribute;
using PostSharp.VisualStudio.Utils;
using ThreadingOptions=PostSharp.Patterns.Threading.ThreadingOptions;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
	[Export(typeof(IQuickActionRule))]
	internal sealed class InternalConstraintActionDiagnostic : ArchitectureConstraintRule
	{
		protected override void PopulateActions( IList<IQuickAction> quickActions )
		{
			quickActions.Add( new InternalConstraintAction( this ) );
		}

		[Freezable]
		private class InternalConstraintAction : CustomAttributeQuickAction
		{
		}
	}
}
