/*
 * Domain quick action that adds RecordableAttribute to an instance class, enabling undo and redo.
 * It adds an undo/redo documentation article ahead of the ones from the base.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Recording;
using PostSharp.VisualStudio.Services.NuGet;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickAction) )]
    internal sealed class RecordableAction : ModelClassLevelQuickAction
    {
        public RecordableAction()
            : base( "Enable undo/redo",
                    typeof(RecordableAttribute).FullName,
                    PackageSpec.Model40Package )
        {
            Description = "Allow the class to record changes and to participate in undo/redo operations.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // Puts this action's article first, then the base articles. Union drops any article
            // that equals one already yielded.
            return new[] { new DocumentationArticle( "undoredo", "Implementing Undo/Redo" ) }.Union( base.GetDocumentationArticles() );
        }

        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new AggregatableClientActionInstance( this, context );
        }
    }
}
