/*
 * Offers one quick action per threading model, each adding that model's attribute to a class,
 * followed by a final ApplyThreadingModelAction. The rule is exported through MEF both as
 * IQuickActionRule and as AggregatableAttributeQuickActionDiagnostic. Each ThreadingModelAction
 * pairs an attribute's full type name with the package dependency it needs and an optional
 * documentation article. When invoked, it creates an AggregatableClientActionInstance for the
 * context. When assistant content is built, it adds its article after the base class's tasks.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(AggregatableAttributeQuickActionDiagnostic) )]
    [Export( typeof( IQuickActionRule ) )]
    internal sealed partial class ThreadingModelActionDiagnostic : AggregatableAttributeQuickActionDiagnostic
    {
        /// <summary>
        /// Actions are added in a fixed order, and that order is the order of the list. The
        /// reader-writer-synchronized and thread-unsafe models depend on the Threading 3.0 package,
        /// while every other model here depends on Threading 4.0.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new ThreadingModelAction( this, "actor", "PostSharp.Patterns.Threading.ActorAttribute",
                PackageSpec.Threading40Package, "Apply the actor threading model. Every actor instance runs in a single conceptual thread. Invocation of actor methods are transformed into messages and queued for sequential processing by the actor.",
                new DocumentationArticle( "actor", "Using the Actor Threading Model" ) ) );
            quickActions.Add( new ThreadingModelAction( this, "freezable", "PostSharp.Patterns.Threading.FreezableAttribute",
                PackageSpec.Threading40Package, "Apply the freezable threading model. Freezable objects can be modified until their Freeze method is invoked. After that, changes are forbidden and objects can be safely shared between threads.",
                new DocumentationArticle( "freezable", "Using the Freezable Threading Model" ) ) );
            quickActions.Add( new ThreadingModelAction( this, "immutable", "PostSharp.Patterns.Threading.ImmutableAttribute",
                PackageSpec.Threading40Package, "Apply the immutable threading model. Immutable cannot be modified after they have been initialized by their constructor.",
                new DocumentationArticle( "immutable", "Using the Immutable Threading Model" ) ) );
            // Documentation is null for this model, so PopulateAssistantTasks adds no article for
            // it.
            quickActions.Add( new ThreadingModelAction( this, "private thread-aware", "PostSharp.Patterns.Threading.PrivateThreadAwareAttribute",
                PackageSpec.Threading40Package, "Make the class thread-aware without implementing a specific threading model. Private thread-aware objects can be used only within the scope of their parent thread-aware object, otherwise an exception is thrown.", null ) );
            quickActions.Add( new ThreadingModelAction( this, "reader-writer-synchronized", "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute",
                PackageSpec.Threading30Package, "Apply the reader-writer-synchronized threading model. Concurrent read access to the object is allowed, but write access is exclusive. Methods must be  manually annotated as readers or writers. Prohibited access causes build-time errors or runtime exceptions.",
                new DocumentationArticle( "reader-writer-synchronized", "Using the Reader-Writer-Synchronized Threading Model" ) ) );
            quickActions.Add( new ThreadingModelAction( this, "synchronized", "PostSharp.Patterns.Threading.SynchronizedAttribute",
                PackageSpec.Threading40Package, "Apply the synchronized threading model. Methods execute one at a time on the calling thread. This is equivalent to acquiring a lock around each method. Prohibited access causes build-time errors or runtime exceptions.",
                new DocumentationArticle( "synchronized", "Using the Synchronized Threading Model" ) ) );
            quickActions.Add( new ThreadingModelAction( this, "thread-affine", "PostSharp.Patterns.Threading.ThreadAffineAttribute",
                PackageSpec.Threading40Package, "Apply the thread-affine threading model. Access is allowed only from the thread that instantiated the object.",
                new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) ) );
            quickActions.Add( new ThreadingModelAction( this, "thread-unsafe", "PostSharp.Patterns.Threading.ThreadUnsafeAttribute",
                PackageSpec.Threading30Package, "Apply the thread-unsafe threading model. Concurrent access to an instance is prohibited and causes runtime exceptions.",
                new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) ) );
            // ApplyThreadingModelAction is added last and is given only the owning rule, unlike
            // the per-model actions above.
            quickActions.Add( new ApplyThreadingModelAction( this ) );
        }

        [Freezable]
        [HasOnInstanceConstructed]
        private partial class ThreadingModelAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// Returned unchanged by the Package override, so it reports which package the added
            /// attribute needs.
            /// </summary>
            [Reference] private readonly DependencySpec package;

            /// <summary>
            /// May be null, as for the private thread-aware action, so every use of it must check
            /// for null first.
            /// </summary>
            [Reference] private readonly DocumentationArticle documentation;


            public override DependencySpec Package => this.package;


            /// <summary>
            /// Overrides the instance type so that the action is carried out through
            /// AggregatableClientActionInstance for the given context.
            /// </summary>
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                return new AggregatableClientActionInstance( this, context );
            }

            public override void PopulateAssistantTasks( AssistantContent assistantContent )
            {
                // The base tasks are added first, so the documentation article comes after them in
                // the assistant content.
                base.PopulateAssistantTasks( assistantContent );

                // The guard keeps null from being added to DocumentationArticles for models that
                // have no article.
                if ( this.documentation != null )
                {
                    assistantContent.DocumentationArticles.Add( this.documentation );
                }
            }
        }
    }
}
