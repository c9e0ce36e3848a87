/*
 * Gives the thread-safety policy quick action its assistant content: the base entries, plus one
 * article on detecting thread safety issues.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Immutable]
    internal partial class ThreadSafetyPolicyActionRule : CustomAttributeQuickActionRule
    {
        [Immutable]
        internal partial class ThreadSafetyPolicyAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // The base class fills the shared content first, so this override only adds the
                // threading article after it.
                base.PopulateAssistantTasks( assistantContent );

                assistantContent.DocumentationArticles.Add(new DocumentationArticle("threading-articles-basics", "Detecting thread safety issues." ));
            }
        }
    }
}
