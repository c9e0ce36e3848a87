/*
 * Registers a rule that offers a single recordable quick action, built on the aggregatable
 * attribute rule base. The nested action adds an undo/redo documentation link to the assistant
 * content. It also creates an AggregatableClientActionInstance per use, passing in itself and the
 * context.
 */
using PostSharp.Extensibility;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Because it is exported under two contracts, the rule is found both among general
    /// quick-action rules and by code that imports the aggregatable diagnostic type specifically.
    /// </summary>
    [Export( typeof( IQuickActionRule ) )]
    [Export( typeof( AggregatableAttributeQuickActionDiagnostic ) )]
    internal sealed class RecordableActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
            => quickActions.Add( new RecordableAction( this ) );

        [Freezable]
        private sealed class RecordableAction : CustomAttributeQuickAction
        {
            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // Base content is populated first and the article is added afterwards, so the
                // undo/redo link follows whatever articles the base adds.
                base.PopulateAssistantTasks( assistantContent );
                assistantContent.DocumentationArticles.Add( new DocumentationArticle( "undoredo", "Implementing Undo/Redo" ) );
            }

            /// <summary>
            /// Each call builds a new instance bound to the context it is given.
            /// </summary>
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
                => new AggregatableClientActionInstance( this, context );
        }
    }
}
