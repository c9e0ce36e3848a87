/*
 * Registers, through MEF exports under both the general rule contract and the
 * aggregatable-diagnostic contract, a quick-action diagnostic that offers a single action. That
 * action creates its instances as AggregatableClientActionInstance objects and adds an
 * IEditableObject documentation article to the assistant content.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(IQuickActionRule))]
    [Export(typeof(AggregatableAttributeQuickActionDiagnostic))]
    internal sealed class EditableObjectActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new EditableObjectAction(this));
        }

        [Freezable]
        private sealed class EditableObjectAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                return new AggregatableClientActionInstance(this, context);
            }

            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);
                // The base tasks are populated first, so this article comes after whatever the
                // base class adds.
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("undoredo-conceptual#ieditableobject", "Implementing IEditableObject"));
            }
        }
    }
}
