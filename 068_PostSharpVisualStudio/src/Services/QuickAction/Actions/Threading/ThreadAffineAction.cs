/*
 * Offers the thread-affine threading model on an instance class through ThreadingModelAction. It
 * puts a documentation article ahead of the inherited one.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal sealed class ThreadAffineAction : ThreadingModelAction
    {
        public ThreadAffineAction()
            : base( "thread-affine",
                    typeof(ThreadAffineAttribute).FullName,
                    PackageSpec.Threading40Package )
        {
            Description = "Apply the thread-affine threading model. Access is allowed only from the thread that instantiated the object.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // Prepends this article to the base list; Union drops any repeated article.
            return new[] { new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
