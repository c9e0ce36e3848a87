/*
 * Registers the reader-writer-synchronized threading-model action for
 * PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute from the Threading 3.0 package.
 * Besides the base behavior, it adds its own documentation article. It also creates a nested
 * instance type whose assist items include a follow-up task asking the user to annotate the
 * class's methods.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    class ReaderWriterSynchronizedAction : ThreadingModelAction
    {
        public ReaderWriterSynchronizedAction() : base( "reader-writer-synchronized", "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute", PackageSpec.Threading30Package)
        {
            Description = "Apply the reader-writer-synchronized threading model. Concurrent read access to the object is allowed, but write access is exclusive. Methods must be  manually annotated as readers or writers. Prohibited access causes build-time errors or runtime exceptions.";
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // The model's own article comes first; Union appends the base articles and drops any
            // that compare equal.
            return new[] { new DocumentationArticle("reader-writer-synchronized", "Using the Reader-Writer-Synchronized Threading Model") }.Union(base.GetDocumentationArticles());
        }

        public override QuickActionInstance CreateInstance(QuickActionContext context)
        {
            return new ReaderWriterSynchronizedActionInstance(this, context);
        }

        /// <summary>
        /// Per-invocation instance that only extends the assist items of
        /// AggregatableClientActionInstance.
        /// </summary>
        class ReaderWriterSynchronizedActionInstance : AggregatableClientActionInstance
        {

            public ReaderWriterSynchronizedActionInstance(CustomAttributeQuickAction parent, QuickActionContext context) : base(parent, context)
            {
            }

            public override IEnumerable<AssistItem> GetAssistItems()
            {
                // Uses the name of the code element the action was invoked on; for a class named
                // Account the task title reads "Annotate your methods of Account with [Reader] or
                // [Writer]".
                string typeName = this.Context.CodeElement.Name;

                // Union keeps the base items first and appends the task item, whose first argument
                // is reader-writer-attributes, unless an equal item is already present.
                return base.GetAssistItems().Union(new AssistItem[] {
                    new TaskAssistItem("reader-writer-attributes", string.Format("Annotate your methods of {0} with [Reader] or [Writer]", typeName), string.Format("The [ReaderWriterSynchronized] aspect requires all public methods to be annotated with [Reader], [Writer], [UpgradableReader] or [Yielder]. Do it for the {0} class and all classes derived from {0}.", typeName))
                });
            }
        }
    }
}
