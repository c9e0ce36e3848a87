/*
 * Exports under two MEF contracts a diagnostic that offers one quick action. That action creates
 * AggregatableClientActionInstance objects for a given context and adds a documentation article to
 * the assistant content after the base tasks.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickActionRule) )]
    [Export( typeof(AggregatableAttributeQuickActionDiagnostic) )]
    internal sealed class DisposableActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add( new DisposableAction( this ) );
        }

        [Freezable]
        private sealed class DisposableAction : CustomAttributeQuickAction
        {
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                // Each call builds a new instance that is bound to this action and the given
                // context.
                return new AggregatableClientActionInstance( this, context );    
            }
            
            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // The base tasks are added first, so the article follows whatever the base class
                // contributes.
                base.PopulateAssistantTasks( assistantContent );
                assistantContent.DocumentationArticles.Add(
                    new DocumentationArticle( "disposable", "Automatically Disposing Children Objects (Disposable)" ) );
            }
        }
    }
}
