/*
 * Extends the nested quick action of a partial rule class so that, once the base method has filled
 * in the assistant content, a documentation article on automatically implementing
 * INotifyPropertyChanged is appended.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Controls;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal sealed partial class NotifyPropertyChangedActionDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        [Immutable]
        private sealed partial class NotifyPropertyChangedAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                base.PopulateAssistantTasks(assistantContent);

                // Runs after the base call, so this article comes after any articles the base
                // method adds.
                assistantContent.DocumentationArticles.Add(new DocumentationArticle("inotifypropertychanged", "Automatically implementing INotifyPropertyChanged"));
            }
        }
    }
}
