/*
 * Builds the threading-model rule: eight per-model actions and one group action, all in the
 * threading category. Each ThreadingModelAction turns a short model name into its caption through
 * a format string, keeps the attribute's full name, a description and an optional documentation
 * article, and starts hidden. ApplyThreadingModelAction comes last and carries the texts of a
 * selection dialog instead of an attribute name. The rule's base receives only null and the
 * threading package, and this constructor adds no filters.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    // Constructors of the threading-model rule, its actions and its "apply a threading model" group, which 034 lost:
    // the models, descriptions and articles are 095's PopulateActions (its Threading30/40 packages: the threading
    // library), the caption ("Apply {0} threading model") and the hidden visibility 068's ThreadingModelAction (its
    // one-model-per-class filter is the base's: each action's attribute negated); the group's caption and dialog texts are written from its name, as 068's
    // architecture group has them.
    internal sealed partial class ThreadingModelActionDiagnosticActionRule
    {
        /// <summary>
        /// Only two base arguments here, unlike the other threading rules, which also pass targets
        /// and multicast attributes.
        /// </summary>
        public ThreadingModelActionDiagnosticActionRule() : base( null, DependencySpec.ThreadingPatternsPackage )
        {
            // Models are added in alphabetical order of their names: actor, freezable, immutable,
            // private thread-aware, reader-writer-synchronized, synchronized, thread-affine,
            // thread-unsafe.
            this.AddAction( new ThreadingModelAction( this, "actor", "PostSharp.Patterns.Threading.ActorAttribute",
                "Apply the actor threading model. Every actor instance runs in a single conceptual thread. Invocation of actor methods are transformed into messages and queued for sequential processing by the actor.",
                new DocumentationArticle( "actor", "Using the Actor Threading Model" ) ) );
            this.AddAction( new ThreadingModelAction( this, "freezable", "PostSharp.Patterns.Threading.FreezableAttribute",
                "Apply the freezable threading model. Freezable objects can be modified until their Freeze method is invoked. After that, changes are forbidden and objects can be safely shared between threads.",
                new DocumentationArticle( "freezable", "Using the Freezable Threading Model" ) ) );
            this.AddAction( new ThreadingModelAction( this, "immutable", "PostSharp.Patterns.Threading.ImmutableAttribute",
                "Apply the immutable threading model. Immutable cannot be modified after they have been initialized by their constructor.",
                new DocumentationArticle( "immutable", "Using the Immutable Threading Model" ) ) );
            // The only model passed null for its documentation article, so this action's
            // documentation field stays null.
            this.AddAction( new ThreadingModelAction( this, "private thread-aware", "PostSharp.Patterns.Threading.PrivateThreadAwareAttribute",
                "Make the class thread-aware without implementing a specific threading model. Private thread-aware objects can be used only within the scope of their parent thread-aware object, otherwise an exception is thrown.", null ) );
            this.AddAction( new ThreadingModelAction( this, "reader-writer-synchronized", "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute",
                "Apply the reader-writer-synchronized threading model. Concurrent read access to the object is allowed, but write access is exclusive. Methods must be  manually annotated as readers or writers. Prohibited access causes build-time errors or runtime exceptions.",
                new DocumentationArticle( "reader-writer-synchronized", "Using the Reader-Writer-Synchronized Threading Model" ) ) );
            this.AddAction( new ThreadingModelAction( this, "synchronized", "PostSharp.Patterns.Threading.SynchronizedAttribute",
                "Apply the synchronized threading model. Methods execute one at a time on the calling thread. This is equivalent to acquiring a lock around each method. Prohibited access causes build-time errors or runtime exceptions.",
                new DocumentationArticle( "synchronized", "Using the Synchronized Threading Model" ) ) );
            this.AddAction( new ThreadingModelAction( this, "thread-affine", "PostSharp.Patterns.Threading.ThreadAffineAttribute",
                "Apply the thread-affine threading model. Access is allowed only from the thread that instantiated the object.",
                new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) ) );
            this.AddAction( new ThreadingModelAction( this, "thread-unsafe", "PostSharp.Patterns.Threading.ThreadUnsafeAttribute",
                "Apply the thread-unsafe threading model. Concurrent access to an instance is prohibited and causes runtime exceptions.",
                new DocumentationArticle( "thread-unsafe", "Using the Thread-Unsafe Threading Model" ) ) );
            // The group action is added after all eight model actions.
            this.AddAction( new ApplyThreadingModelAction( this ) );
        }

        private partial class ThreadingModelAction
        {
            /// <summary>
            /// The caption comes from modelName: "reader-writer-synchronized" gives "Apply
            /// reader-writer-synchronized threading model".
            /// </summary>
            public ThreadingModelAction( QuickActionRule rule, string modelName, string attributeFullName, string description, DocumentationArticle documentation )
                : base( rule, string.Format( "Apply {0} threading model", modelName ), attributeFullName )
            {
                // The package field repeats the rule's own ThreadingPatternsPackage, so each
                // action names the same package that the rule passes to its base.
                this.package = DependencySpec.ThreadingPatternsPackage;
                this.documentation = documentation;
                this.Description = description;
                this.Category = QuickActionCategory.Threading;
                // Hidden by default, unlike the featured lock actions.
                this.DefaultVisibility = QuickActionVisibility.Hidden;
            }
        }
    }

    internal partial class ApplyThreadingModelAction
    {
        /// <summary>
        /// Instead of an attribute name, the base receives SelectActionOptions holding the dialog's
        /// title, its prompt and the header of its list.
        /// </summary>
        public ApplyThreadingModelAction( QuickActionRule rule )
            : base( rule, "Apply a threading model",
                    new SelectActionOptions( "Select Threading Model", "Select a threading model.",
                                             "The following threading models are available to apply to the current class." ) )
        {
            // Only the category is set; this constructor assigns no description or visibility.
            this.Category = QuickActionCategory.Threading;
        }
    }
}
