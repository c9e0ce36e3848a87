using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickActionRule) )]
    internal sealed class ProtectedConstraintActionDiagnostic : ArchitectureConstraintRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions ) => quickActions.Add( new ProtectedConstraintAction(this) );

        [Freezable]
        private class  ProtectedConstraintAction : CustomAttributeQuickAction
        {
        }
    }
}
