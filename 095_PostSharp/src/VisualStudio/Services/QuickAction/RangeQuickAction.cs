using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.CodeEditing;
using PostSharp.VisualStudio.Services.CodeEditing.Roslyn;
using PostSharp.VisualStudio.Services.CodeEditing.ImportInsertion;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.TypeLibraries;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.VisualStudio.Code;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    internal class RangeQuickAction : ContractQuickAction
    {
    }
}
