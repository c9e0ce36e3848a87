/*
 * Defines an error-severity diagnostic with the id THR016 that is also a quick-action rule,
 * exported through MEF as IQuickActionRule. Its message is filled from the current code element's
 * display name and the display name of its declaring type. PopulateActions offers three fixes.
 * Each one is a LockAction that adds the reader, writer or upgradeable reader attribute, named by
 * its full type name.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{

    [Export( typeof( IQuickActionRule ) )]
    internal sealed partial class LockActionDiagnostic : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        public SeverityType Severity => SeverityType.Error;


        public string Id => "THR016";

        public string Title => "Missing [Reader] or [Writer] custom attribute on field of [ReaderWriterSynchronized] class.";

        public string MessageFormat =>
            "Method {0} must be annotated with [Reader] or [Writer] custom attribute (or another attribute of the same family) because it the class {1} has the [ReaderWriterSynchronized] aspect and the method can be invoked from outside the object.";

        /// <summary>
        /// The array is positional for MessageFormat: index 0 is the element's display name and
        /// index 1 is its declaring type's display name. Reordering it swaps the method and class
        /// names in the rendered message.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context )
        {
            return new object[] { context.CodeElement.DisplayName, context.CodeElement.DeclaringTypeDisplayName };
        }


        [Freezable]
        [HasOnInstanceConstructed]
        private partial class LockAction : CustomAttributeQuickAction
        {
        }

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {

          // Each LockAction takes the owning rule, a caption, the full name of the attribute it
          // adds, a description and a visibility. All three fixes use Featured visibility, so the
          // order of these calls sets the order in which they are listed.
          quickActions.Add( new LockAction(
              this,
                "Acquire a reader lock",
                "PostSharp.Patterns.Threading.ReaderAttribute",
                "Execute the method within the scope of a reader lock. This aspect requires a reader-writer synchronized object.",
                QuickActionVisibility.Featured ) );

            quickActions.Add( new LockAction(
              this,
                "Acquire a writer lock",
                "PostSharp.Patterns.Threading.WriterAttribute",
                "Execute the method within the scope of a writer lock. This aspect requires a reader-writer synchronized object.",
                QuickActionVisibility.Featured ) );

            quickActions.Add( new LockAction(
              this,
                "Acquire an upgradeable reader lock",
                "PostSharp.Patterns.Threading.UpgradeableReaderAttribute",
                "Execute the method within the scope of an upgradable reader lock. This aspect requires a reader-writer synchronized object.",
                QuickActionVisibility.Featured ) );
        }
    }
}
