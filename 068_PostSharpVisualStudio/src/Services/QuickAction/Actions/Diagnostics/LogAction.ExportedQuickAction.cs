/*
 * Exports, through MEF as an IQuickAction, a custom-attribute quick action for the PostSharp
 * diagnostics LogAttribute, naming its package, placement targets and multicast settings. Invoking
 * it yields a LogActionInstance per context.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [Export(typeof(IQuickAction))]
    public sealed class LogAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// The target flags combine with bitwise OR, so the attribute may be placed on classes,
        /// structs, methods, both constructor kinds, events, assemblies and namespaces.
        /// </summary>
        public LogAction() : base("Add logging", QuickActionCategory.Diagnostics, "PostSharp.Patterns.Diagnostics.LogAttribute", PackageSpec.Diagnostics30Package, Extensibility.MulticastTargets.Class | Extensibility.MulticastTargets.Struct | Extensibility.MulticastTargets.Method
             | Extensibility.MulticastTargets.InstanceConstructor | Extensibility.MulticastTargets.StaticConstructor | Extensibility.MulticastTargets.Event | Extensibility.MulticastTargets.Assembly | MulticastTargetsEx.Namespace, Extensibility.MulticastAttributes.NonAbstract)
        {
            // Multicast targets here are narrower than the placement targets above: only methods
            // and the two constructor kinds.
            ConfigureMulticasting(Extensibility.MulticastTargets.Method | Extensibility.MulticastTargets.InstanceConstructor | Extensibility.MulticastTargets.StaticConstructor, Extensibility.MulticastAttributes.Default, Extensibility.MulticastAttributes.NonAbstract);


            Description = "Add logging instruction before and after selected methods.";
        }
        /// <summary>
        /// Each call builds a new instance bound to this action and the given context.
        /// </summary>
        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new LogActionInstance( this, context );
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            // The single article is produced lazily, when the sequence is enumerated.
            yield return new DocumentationArticle( "logging", "Adding Detailed Tracing to a Code Base" );
        }
    }

}
