/*
 * Defines the error-level counterpart of COM005, exported through MEF as an IQuickActionRule and
 * sharing the base class's title, message arguments and three fixes.
 */
using PostSharp.Extensibility;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Code;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof( IQuickActionRule ) )]
    internal sealed class MemberRelationshipActionDiagnostic : MemberRelationshipActionDiagnosticBase
    {
        public override string Id { get { return "COM002"; } }

        public override string MessageFormat
        {
            get
            {
                // {0} receives the declaring type's display name and {1} the member's display
                // name.
                return "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent].";
            }
        }

        public override SeverityType Severity { get { return SeverityType.Error; } }
    }
}
