/*
 * Base for class-level threading model actions. A class can be offered a model only while it has
 * none of the eight threading model attributes, so one class never gets two models through these
 * actions. The actions start hidden, share AggregatableClientActionInstance with the domain
 * actions, and always include the parent/child documentation article.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    internal abstract class ThreadingModelAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// These eight names are also the first part of AggregatableAction.AggregatableAttributes.
        /// Adding a model here therefore also hides the aggregatable action on classes that use
        /// that model.
        /// </summary>
        public static readonly string[] ThreadingModelAttributes =
            new[]
                {
                    typeof(ThreadUnsafeAttribute).FullName,
                    typeof(ThreadAffineAttribute).FullName,
                    typeof(ActorAttribute).FullName,
                    typeof(SynchronizedAttribute).FullName,
                    typeof(ImmutableAttribute).FullName,
                    typeof(FreezableAttribute).FullName,
                    typeof(ReaderWriterSynchronizedAttribute).FullName,
                    typeof(PrivateThreadAwareAttribute).FullName
                };

        /// <summary>
        /// The name is built from modelName; for example "immutable" gives "Apply immutable
        /// threading model". Only instance classes are targeted.
        /// </summary>
        protected ThreadingModelAction( string modelName, string typeName, PackageSpec packageSpec )
            : base(
                string.Format( "Apply {0} threading model", modelName ),
                QuickActionCategory.Threading,
                typeName,
                packageSpec,
                MulticastTargets.Class,
                MulticastAttributes.Instance )
        {
            // The negated OrFilter hides every threading model action on a class that already has
            // any of the listed attributes.
            this.AddFilter( new OrFilter( new CustomAttributeFilter( ThreadingModelAttributes ) ).Negate() );
            // Hidden by default, whereas the Domain and Architecture actions default to visible.
            this.DefaultVisibility = QuickActionVisibility.Hidden;
        }

        /// <summary>
        /// Uses the same instance type as the aggregatable domain actions.
        /// </summary>
        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new AggregatableClientActionInstance( this, context );
        }

        /// <summary>
        /// Subclasses that override this call the base and union their own article in front.
        /// </summary>
        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            return new[] { new DocumentationArticle( "aggregatable", "Implementing Parent/Child Relationships" ) };
        }
    }
}
