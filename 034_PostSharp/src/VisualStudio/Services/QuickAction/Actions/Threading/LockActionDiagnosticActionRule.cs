/*
 * Describes an error-severity diagnostic for a method of a [ReaderWriterSynchronized] class that
 * lacks a [Reader] or [Writer] attribute, and nests the custom-attribute quick action type that
 * belongs to the rule.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Immutable]
    internal sealed partial class LockActionDiagnosticActionRule : CustomAttributeQuickActionRule, IQuickActionDiagnostic
    {
        public SeverityType Severity => SeverityType.Error;

        public string Id => "THR016";

        public string Title => "Missing [Reader] or [Writer] custom attribute on field of [ReaderWriterSynchronized] class.";

        /// <summary>
        /// The {0} and {1} placeholders are filled, in that order, by the array that
        /// GetMessageArguments returns.
        /// </summary>
        public string MessageFormat => "Method {0} must be annotated with [Reader] or [Writer] custom attribute (or another attribute of the same family) because the class {1} has the [ReaderWriterSynchronized] aspect and the method can be invoked from outside the object.";


        /// <summary>
        /// For a method Foo declared in class Bar, this yields { "Foo", "Bar" }, giving "Method Foo
        /// must be annotated ... because the class Bar has ...".
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context ) 
            => new object[] { context.CodeElement.DisplayName, context.CodeElement.DeclaringTypeDisplayName };

        [Immutable]
        [HasOnInstanceConstructed]
        private partial class LockAction : CustomAttributeQuickAction
        {
        }
    }
}
