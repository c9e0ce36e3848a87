/*
 * Exported as an IQuickActionRule, this raises warning COM005 for a member without [Child],
 * [Reference] or [Parent]. The message says the member was assumed to be a reference, and the base
 * class supplies the three annotation fixes.
 */
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using Type = System.Type;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(IQuickActionRule))]
    sealed class LegacyMemberRelationshipActionDiagnostic : MemberRelationshipActionDiagnosticBase
    {
        public override string Id => "COM005";

        public override string MessageFormat => "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent]. The member has been assumed be a reference for backward compatibility.";

        public override SeverityType Severity => SeverityType.Warning;
    }
}
