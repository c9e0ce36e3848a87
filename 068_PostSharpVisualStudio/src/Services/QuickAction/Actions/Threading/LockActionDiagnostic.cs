/*
 * Defines THR016, an error-severity diagnostic in the quick-action rule framework, together with
 * the fixes it offers. Its message is filled from the context's code element. PopulateActions
 * supplies three lock actions, each adding one lock attribute and passing the base action the
 * shared list of related attribute names.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    /// <summary>
    /// Exporting under IQuickActionRule lets MEF composition discover this rule, and implementing
    /// IQuickActionDiagnostic lets it supply the id, severity and text.
    /// </summary>
    [Export( typeof(IQuickActionRule) )]
    internal sealed class LockActionDiagnostic : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Because the property is expression-bodied, every read builds a fresh two-entry immutable
        /// array from the listed names.
        /// </summary>
        private static ImmutableArray<QualifiedMethod> SynchronizedAttributeTypesQualified =>
            new[]
            {
                "PostSharp.Patterns.Threading.WriterAttribute",
                "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute",
            }.Select( qualifiedName => new QualifiedMethod( qualifiedName, 0 ) ).ToImmutableArray();

        public SeverityType Severity => SeverityType.Error;

        public string Id => "THR016";

        public string Title => "Missing [Reader] or [Writer] custom attribute on field of [ReaderWriterSynchronized] class.";

        public string MessageFormat =>
            "Method {0} must be annotated with [Reader] or [Writer] custom attribute (or another attribute of the same family) because it the class {1} has the [ReaderWriterSynchronized] aspect and the method can be invoked from outside the object.";

        /// <summary>
        /// The order matches MessageFormat: the element's display name fills {0} and its declaring
        /// type's display name fills {1}.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context ) =>
            new object[] { context.CodeElement.DisplayName, context.CodeElement.DeclaringTypeDisplayName };

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Each action pairs a menu title and description with the attribute it applies, and
            // all three are Featured.
            quickActions.Add(new LockAction(this, "Acquire a reader lock", "PostSharp.Patterns.Threading.ReaderAttribute", "Execute the method within the scope of a reader lock. This aspect requires a reader-writer synchronized object.", QuickActionVisibility.Featured));
            quickActions.Add(new LockAction(this, "Acquire a writer lock", "PostSharp.Patterns.Threading.WriterAttribute", "Execute the method within the scope of a writer lock. This aspect requires a reader-writer synchronized object.", QuickActionVisibility.Featured));
            quickActions.Add(new LockAction(this, "Acquire an upgradeable reader lock", "PostSharp.Patterns.Threading.UpgradeableReaderAttribute", "Execute the method within the scope of an upgradable reader lock. This aspect requires a reader-writer synchronized object.", QuickActionVisibility.Featured));
        }

        [FreezableAttribute]        
        private class LockAction : CustomAttributeQuickAction
        {
            /// <summary>
            /// Adds nothing to the base except fixing the related-attribute list to
            /// SynchronizedAttributeTypesQualified, so callers cannot choose it.
            /// </summary>
            public LockAction(CustomAttributeQuickActionRule rule, string name, string qualifiedName, string description, QuickActionVisibility visibility ) : base( rule, name, qualifiedName, SynchronizedAttributeTypesQualified, description, visibility )
            {
                
            }
        }
    }
}
