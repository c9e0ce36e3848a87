/*
 * Supplies the assistant content shown for the caching quick action. The base class fills in its
 * own entries first. This override then adds a task about configuring a caching back-end and a
 * documentation article on caching method return values.
 */
using PostSharp.Patterns.Caching;
using PostSharp.Extensibility;
using System.Collections.Immutable;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Caching
{
    [Immutable]
    internal sealed partial class CacheActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        [Immutable]
        private sealed partial class CacheAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // The base entries go in first; this override only adds items and removes none.
                base.PopulateAssistantTasks( assistantContent );

                // Warns that caching does nothing until a back-end is configured, with a "Read
                // more" link to the back-end setup help.
                assistantContent.OtherTasks.Add(new OtherAssistantItem(
                    "caching-backends", "Configuring caching back-end",
                    "A caching back-end must be configured before caching starts to take an effect." , "Read more", Links.ConfiguringCachingBackend));

                // Links
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("caching-getting-started", "Caching method return values." ));            
            }
        }
    }
}
