/*
 * Defines an immutable quick action rule whose nested action adds a dependency-property
 * documentation article to the assistant content.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml
{
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Assistant;

    [Immutable]
    public partial class DependencyPropertyDiagnosticActionRule : CustomAttributeQuickActionRule
    {
        [Immutable]
        private partial class Action : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // Keeps whatever the base class populates; the article below is added alongside
                // it.
                base.PopulateAssistantTasks(assistantContent);

                // The article pairs a topic key with a caption about validating values and
                // reacting to changes.
                assistantContent.DocumentationArticles.Add(new DocumentationArticle(
                    "dependency-property",
                    "Learn how to validate the value and react to changes."));
            }
        }
    }
}
