/*
 * Registers the thread-unsafe threading-model action for
 * PostSharp.Patterns.Threading.ThreadUnsafeAttribute from the Threading 3.0 package, setting only
 * its description and documentation.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    sealed class ThreadUnsafeAction : ThreadingModelAction
    {
        public ThreadUnsafeAction() : base("thread-unsafe", "PostSharp.Patterns.Threading.ThreadUnsafeAttribute", PackageSpec.Threading30Package)
        {
            Description = "Apply the thread-unsafe threading model. Concurrent access to an instance is prohibited and causes runtime exceptions.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // The thread-unsafe article is listed first, followed by the base class articles via
            // Union, which drops any that compare equal.
            return new[] { new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) }.Union( base.GetDocumentationArticles() );
        }
    }
}
