/*
 * Offers the immutable threading model on an instance class through ThreadingModelAction. It puts
 * its own documentation article in front of the inherited one.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal sealed class ImmutableAction : ThreadingModelAction
    {
        public ImmutableAction()
            : base( "immutable",
                    typeof(ImmutableAttribute).FullName,
                    PackageSpec.Threading40Package )
        {
            Description = "Apply the immutable threading model. Immutable cannot be modified after they have been initialized by their constructor.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // Yields the immutable article first, then the base article; Union drops duplicates.
            return new[] { new DocumentationArticle( "immutable", "Using the Immutable Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
