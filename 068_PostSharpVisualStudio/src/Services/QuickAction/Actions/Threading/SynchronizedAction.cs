/*
 * Offers the synchronized threading model on an instance class through ThreadingModelAction. It
 * adds its own documentation article in front of the inherited one.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal class SynchronizedAction : ThreadingModelAction
    {
        public SynchronizedAction()
            : base( "synchronized",
                    typeof(SynchronizedAttribute).FullName,
                    PackageSpec.Threading40Package )
        {
            Description = "Apply the synchronized threading model. Methods execute one at a time on the calling thread. This is equivalent to acquiring a lock around each method. Prohibited access causes build-time errors or runtime exceptions.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // The synchronized article comes first, followed by the parent/child article from the
            // base; Union drops repeats.
            return new[] { new DocumentationArticle( "synchronized", "Using the Synchronized Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
