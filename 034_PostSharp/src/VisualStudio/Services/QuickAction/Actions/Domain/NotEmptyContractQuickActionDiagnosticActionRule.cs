using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    public partial class NotEmptyContractQuickActionDiagnosticActionRule : StringContractQuickActionDiagnosticActionRule
    {
    }
}
