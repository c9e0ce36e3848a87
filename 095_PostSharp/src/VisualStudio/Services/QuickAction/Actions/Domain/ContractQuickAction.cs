/*
 * Declares an empty freezable abstract base for contract quick actions, and a diagnostic rule
 * exported through MEF under two contracts that offers one recordable quick action.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Diagnostics.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Utils.UI;
using PostSharp.VisualStudio.Utils.VisualStudio;


namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    abstract internal class ContractQuickAction : CustomAttributeQuickAction
    {
    }

    [Export(typeof(AggregatableAttributeQuickActionDiagnostic))]
    [Export(typeof(IQuickActionRule))]
    sealed internal class RecordableActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        /// <summary>
        /// Adds exactly one action, built with this diagnostic as its owner.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new RecordableAction(this));
        }
        
        [Freezable]
        private sealed class RecordableAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);
                // The base tasks go first, so the undo/redo article is appended after whatever the
                // base adds.
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("undoredo", "Implementing Undo/Redo"));
            }

            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                // Each call builds a new instance that is tied to this action and the given
                // context.
                return new AggregatableClientActionInstance(this, context);
            }
        }
    }
}
