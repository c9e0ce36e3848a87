/*
 * Supplies the identifier, message text and error severity for the shared rule that flags a
 * property or field missing a [Child], [Reference] or [Parent] attribute.
 */
using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;




namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [PostSharp.Patterns.Threading.Immutable]
    internal sealed class MemberRelationshipActionDiagnosticActionRule : MemberRelationshipActionDiagnosticBaseActionRule
	{
		public override string Id => "COM002";

		/// <summary>
		/// The base class's GetMessageArguments fills {0} with the declaring type's display name
		/// and {1} with the member's display name.
		/// </summary>
		public override string MessageFormat => "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent].";

        public override SeverityType Severity => SeverityType.Error;
    }
}
