/*
 * Offers one quick action for each threading-model attribute, followed by a general action for
 * applying a threading model. PopulateActions builds this list. Each ThreadingModelAction holds
 * its attribute name, the package that provides the attribute, a description and an optional
 * documentation article, and it creates an aggregatable client instance when invoked. The class is
 * exported under two MEF contracts, so it is found both as a general quick-action rule and as an
 * aggregatable attribute diagnostic, whose PopulateAggregatabe can then collect the short names of
 * these attributes.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Interop;
    using PostSharp.VisualStudio.Services.Assistant;
    using PostSharp.VisualStudio.Services.Packages;
    using PostSharp.VisualStudio.Services.QuickAction.Actions.Attribute;
    using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
    using PostSharp.VisualStudio.Services.SourceModel;
    using PostSharp.VisualStudio.Utils;

    [Export( typeof (IQuickActionRule) )]
    [Export( typeof(AggregatableAttributeQuickActionDiagnostic) )]
    internal sealed partial class ThreadingModelActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        /// <summary>
        /// The eight attribute actions are added in alphabetical order of their labels, and
        /// ApplyThreadingModelAction is added after them.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Each entry passes this rule, a display label, the full attribute type name, the
            // package that supplies it, a description and a documentation article.
            quickActions.Add( new ThreadingModelAction( this, "actor","PostSharp.Patterns.Threading.ActorAttribute",
                                                                 PackageSpec.Threading40Package, "Apply the actor threading model. Every actor instance runs in a single conceptual thread. Invocation of actor methods are transformed into messages and queued for sequential processing by the actor.",
                                                                new DocumentationArticle("actor", "Using the Actor Threading Model") ) );
 quickActions.Add( new ThreadingModelAction( this, "freezable","PostSharp.Patterns.Threading.FreezableAttribute",
                                                                 PackageSpec.Threading40Package, "Apply the freezable threading model. Freezable objects can be modified until their Freeze method is invoked. After that, changes are forbidden and objects can be safely shared between threads.",
                                                                new DocumentationArticle("freezable", "Using the Freezable Threading Model") ) );
 quickActions.Add( new ThreadingModelAction( this, "immutable","PostSharp.Patterns.Threading.ImmutableAttribute",
                                                                 PackageSpec.Threading40Package, "Apply the immutable threading model. Immutable cannot be modified after they have been initialized by their constructor.",
                                                                new DocumentationArticle("immutable", "Using the Immutable Threading Model") ) );
 // Private thread-aware has no documentation article, so null is passed and PopulateAssistantTasks
 // adds no article for it.
 quickActions.Add( new ThreadingModelAction( this, "private thread-aware","PostSharp.Patterns.Threading.PrivateThreadAwareAttribute",
                                                                 PackageSpec.Threading40Package, "Make the class thread-aware without implementing a specific threading model. Private thread-aware objects can be used only within the scope of their parent thread-aware object, otherwise an exception is thrown.",
                                                                null ) );
 // Reader-writer-synchronized, like thread-unsafe below, references Threading30Package, while the
 // other six attribute actions reference Threading40Package.
 quickActions.Add( new ThreadingModelAction( this, "reader-writer-synchronized","PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute",
                                                                 PackageSpec.Threading30Package, "Apply the reader-writer-synchronized threading model. Concurrent read access to the object is allowed, but write access is exclusive. Methods must be  manually annotated as readers or writers. Prohibited access causes build-time errors or runtime exceptions.",
                                                                new DocumentationArticle("reader-writer-synchronized", "Using the Reader-Writer-Synchronized Threading Model") ) );
 quickActions.Add( new ThreadingModelAction( this, "synchronized","PostSharp.Patterns.Threading.SynchronizedAttribute",
                                                                 PackageSpec.Threading40Package, "Apply the synchronized threading model. Methods execute one at a time on the calling thread. This is equivalent to acquiring a lock around each method. Prohibited access causes build-time errors or runtime exceptions.",
                                                                new DocumentationArticle("synchronized", "Using the Synchronized Threading Model") ) );
 quickActions.Add( new ThreadingModelAction( this, "thread-affine","PostSharp.Patterns.Threading.ThreadAffineAttribute",
                                                                 PackageSpec.Threading40Package, "Apply the thread-affine threading model. Access is allowed only from the thread that instantiated the object.",
                                                                new DocumentationArticle("thread-affine", "Using the Thread-Affine Threading Model") ) );
 quickActions.Add( new ThreadingModelAction( this, "thread-unsafe","PostSharp.Patterns.Threading.ThreadUnsafeAttribute",
                                                                 PackageSpec.Threading30Package, "Apply the thread-unsafe threading model. Concurrent access to an instance is prohibited and causes runtime exceptions.",
                                                                new DocumentationArticle("thread-unsafe", "Using the Thread-Unsafe Threading Model") ) );

            // This entry is not built from a specific attribute name and receives only this rule.
            quickActions.Add( new ApplyThreadingModelAction( this ) );
        }

        [Freezable]
        private partial class ThreadingModelAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// Marked as a reference rather than an owned child in the PostSharp aggregate model,
            /// so this freezable action does not treat the package spec as one of its children.
            /// </summary>
            [Reference]
            private readonly DependencySpec package;

            /// <summary>
            /// Also a reference rather than a child, and it may be null, as it is for the private
            /// thread-aware action.
            /// </summary>
            [Reference]
            private readonly DocumentationArticle documentation;

            /// <summary>
            /// Returns the readonly package field through the base class's Package property.
            /// </summary>
            public override PostSharp.VisualStudio.Services.Packages.DependencySpec Package { get { return this.package; } }

            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                // Each call creates a new AggregatableClientActionInstance bound to this action
                // and the given context.
                return new AggregatableClientActionInstance(this, context);
            }

            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // The base tasks are added first, and the optional documentation article is
                // appended after them.
                base.PopulateAssistantTasks(assistantContent);

                // When no article was supplied, this step is skipped, so no null entry is added to
                // DocumentationArticles.
                if (this.documentation != null)
                {
                    assistantContent.DocumentationArticles.Add(this.documentation);
                }
            }
        }
    }
}
