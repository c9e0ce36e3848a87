using JetBrains.Annotations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [PostSharp.Patterns.Threading.Immutable]
    public partial class RequiredContractQuickActionDiagnosticActionRule : ContractQuickActionDiagnosticActionRule
    {
    }
}
