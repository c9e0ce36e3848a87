/*
 * Defines a warning-level quick-action rule that flags a property or field lacking a [Child],
 * [Reference] or [Parent] attribute; the base class supplies the behavior, and this class supplies
 * only its identifier, message text and severity.
 */
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.Code;
using PostSharp.VisualStudio.Services.Code.Analyzers.ModelAnalyzer.Data;
using PostSharp.VisualStudio.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// The MEF export lets the composition container discover this rule as an IQuickActionRule
    /// without explicit registration.
    /// </summary>
    [Export(typeof(IQuickActionRule))]
    internal sealed class MemberRelationshipActionDiagnostic : MemberRelationshipActionDiagnosticBase
    {
        public override string Id
        {
            get { return "COM002"; }
        }

        public override string MessageFormat
        {
            // Two placeholders, joined by a dot, must be supplied when the message is formatted.
            get { return "Property/field {0}.{1} must be annotated with a custom attribute [Child], [Reference] or [Parent]."; }
        }

        public override SeverityType Severity
        {
            get { return SeverityType.Warning; }
        }
    }
}
