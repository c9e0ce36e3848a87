/*
 * Defines the quick action nested in the EditableObject diagnostic action rule, mirroring the
 * Disposable action. Creating an instance builds an AggregatableClientActionInstance from the
 * action and context and returns it as a completed ValueTask. The assistant content is the base
 * class content plus one article on implementing IEditableObject.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Collections;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using System.Threading.Tasks;
using DebuggerStepThroughAttribute = System.Diagnostics.DebuggerStepThroughAttribute;
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal sealed partial class EditableObjectActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        [Immutable]
        private sealed partial class EditableObjectAction : CustomAttributeQuickAction
        {
            public override ValueTask<IQuickActionInstance>
                CreateInstanceAsync(QuickActionContext context, System.Threading.CancellationToken cancellationToken)
            {
                // The instance is created synchronously, so the ValueTask is already complete and
                // the cancellation token is never checked.
                return new AggregatableClientActionInstance(this, context).ToValueTask<IQuickActionInstance>();
            }

            public override void PopulateAssistantTasks(PostSharp.VisualStudio.Services.Assistant.AssistantContent assistantContent)
            {
                // The base content is populated before the article below is added to it.
                base.PopulateAssistantTasks(assistantContent);

                // The article key includes a '#' section part, passed on unchanged with the title
                // shown.
                assistantContent.DocumentationArticles.Add(new PostSharp.VisualStudio.Services.Assistant.DocumentationArticle("undoredo-conceptual#ieditableobject","Implementing IEditableObject"));
            }
        }
    }
}
