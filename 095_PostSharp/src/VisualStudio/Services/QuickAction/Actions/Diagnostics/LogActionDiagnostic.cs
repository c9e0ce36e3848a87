/*
 * Registers, through MEF export, a quick action rule that offers a single logging action. That
 * action creates one instance for each quick action context and points the assistant to the
 * logging documentation.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Utils;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(IQuickActionRule))]
    internal sealed class LogActionDiagnostic : CustomAttributeQuickActionRule
    {

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new LogAction( this ) );
        }

        [Freezable]
        private sealed class LogAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance(QuickActionContext context)
            {
                return new LogActionInstance( this, context );
            }

            public override void PopulateAssistantTasks(AssistantContent assistantContent)
            {
                // The base tasks are added first, and the logging article is appended after them.
                base.PopulateAssistantTasks(assistantContent);

                assistantContent.DocumentationArticles.Add(new DocumentationArticle("logging", "Adding Detailed Tracing to a Code Base"));
            }
        }
    }
}
