/*
 * Registers the actor threading-model action by passing the model name,
 * PostSharp.Patterns.Threading.ActorAttribute and the Threading 4.0 package to
 * ThreadingModelAction.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    sealed class ActorAction : ThreadingModelAction
    {
        public ActorAction() : base("actor", "PostSharp.Patterns.Threading.ActorAttribute", PackageSpec.Threading40Package)
        {
            Description = "Apply the actor threading model. Every actor instance runs in a single conceptual thread. Invocation of actor methods are transformed into messages and queued for sequential processing by the actor.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // The actor article comes first, and Union appends the base class articles while
            // dropping any that compare equal.
            return new[] { new DocumentationArticle( "actor", "Using the Actor Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
