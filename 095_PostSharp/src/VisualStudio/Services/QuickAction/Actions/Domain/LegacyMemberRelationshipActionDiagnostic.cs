/*
 * Defines the warning-level member-relationship diagnostic COM005, exported through MEF as an
 * IQuickActionRule. The title, message arguments and Child/Reference/Parent fixes come from
 * MemberRelationshipActionDiagnosticBase.
 */
using PostSharp.Extensibility;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Code;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof( IQuickActionRule ) )]
    internal sealed class LegacyMemberRelationshipActionDiagnostic : MemberRelationshipActionDiagnosticBase
    {
        public override string Id { get { return "COM005"; } }

        public override string MessageFormat
        {
            get
            {
                // Same text as COM002 plus a note that the member is treated as a reference, which
                // fits the Warning severity below rather than Error.
                return "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent]. The member has been assumed be a reference for backward compatibility.";
            }
        }

        public override SeverityType Severity { get { return SeverityType.Warning; } }
    }
}
