/*
 * Offers the freezable threading model on an instance class through the shared
 * ThreadingModelAction base. It also links its own documentation article.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickAction) )]
    internal sealed class FreezableAction : ThreadingModelAction
    {
        /// <summary>
        /// The base builds the display name from the model name, so this becomes "Apply freezable
        /// threading model".
        /// </summary>
        public FreezableAction()
            : base( "freezable",
                    typeof(FreezableAttribute).FullName,
                    PackageSpec.Threading40Package )
        {
            Description = "Apply the freezable threading model. Freezable objects can be modified until their Freeze method is invoked. After that, changes are forbidden and objects can be safely shared between threads.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // This article comes first, followed by the parent/child article from
            // ThreadingModelAction.
            return new[] { new DocumentationArticle( "freezable", "Using the Freezable Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
