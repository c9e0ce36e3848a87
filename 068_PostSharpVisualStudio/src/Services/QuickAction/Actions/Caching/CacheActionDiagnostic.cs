/*
 * Exposes one caching quick action through MEF as an IQuickActionRule; the action keeps the
 * assistant content its base class fills and adds a task about configuring a caching back-end plus
 * a getting-started documentation article.
 */
using PostSharp.VisualStudio.Services.Assistant;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Caching
{
    [PostSharp.VisualStudio.Utils.FreezableComponent]
    [Export(typeof(IQuickActionRule))]
    internal sealed partial class CacheActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Exactly one action is offered, and it receives this rule.
            quickActions.Add(new CacheAction(this));
        }

        [PostSharp.Patterns.Threading.Freezable]
        private sealed partial class CacheAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // The base content is filled first, so the caching items below come after the
                // inherited ones.
                base.PopulateAssistantTasks(assistantContent);


                // Caching does nothing until a back-end is configured, so this task points to that
                // setup page.
                assistantContent.OtherTasks.Add(new OtherAssistantItem(
                    "caching-backends",
                    "Configuring caching back-end",
                    "A caching back-end must be configured before caching starts to take an effect.",
                    "Read more",
                    Links.ConfiguringCachingBackend
                    ));

                assistantContent.DocumentationArticles.Add(new DocumentationArticle("caching-getting-started",
                    "Caching method return values.")
                );
            }
        }
    }
}
