/*
 * Gives the nested quick action of a partial rule two overrides. One appends an undo/redo
 * documentation article after the base assistant content. The other builds each quick action
 * instance as an aggregatable client action instance and returns it as an already-completed
 * ValueTask.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Controls;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal sealed partial class RecordableActionDiagnosticActionRule : AggregatableAttributeQuickActionDiagnosticActionRule
    {
        [Immutable]
        private sealed partial class RecordableAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);

                assistantContent.DocumentationArticles.Add(new DocumentationArticle("undoredo", "Implementing Undo/Redo"));
            }

            public override ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, CancellationToken cancellationToken)
            {
                // The instance is built synchronously and wrapped in a completed ValueTask, so the
                // cancellation token is never checked here.
                return new AggregatableClientActionInstance((CustomAttributeQuickAction)this, context).ToValueTask<IQuickActionInstance>();
            }
        }
    }
}
