using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

#if REVERSE
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Caching
{
    [Export(typeof(IQuickActionRule))]
    internal sealed class CacheActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions) => quickActions.Add(new CacheAction(this));

        [Freezable]
        private sealed class CacheAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);

                assistantContent.OtherTasks.Add(new OtherAssistantItem("configuring-caching-backend", "Configuring caching back-end",
                    "A caching back-end must be configured before caching starts to take an effect.", "Read more", Links.ConfiguringLoggingBackend));
                
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("caching", "Caching method return values."));
            }
        }
    }
}
#endif
