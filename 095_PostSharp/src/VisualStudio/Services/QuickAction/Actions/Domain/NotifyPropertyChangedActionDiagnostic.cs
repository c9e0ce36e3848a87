/*
 * Offers a quick action, exported through MEF as an IQuickActionRule, whose assistant content adds
 * an article on automatically implementing INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(IQuickActionRule))]
    internal sealed class NotifyPropertyChangedActionDiagnostic : CustomAttributeQuickActionRule
    {
        [Freezable]
        private sealed class NotifyPropertyChangedAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // Base tasks are filled first, so the article is added after them.
                base.PopulateAssistantTasks(assistantContent);
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("inotifypropertychanged", "Automatically implementing INotifyPropertyChanged"));
            }
        }

        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Adds exactly one action each call, passing this rule to its constructor.
            quickActions.Add(new NotifyPropertyChangedAction(this));
        }
    }
}
