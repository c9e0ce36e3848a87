using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    internal partial class RangeQuickAction : ContractQuickAction
    {
    }
}
