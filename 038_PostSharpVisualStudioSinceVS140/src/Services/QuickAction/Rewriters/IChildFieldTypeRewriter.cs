/*
 * Document rewriter that also exposes NewType, a type name given as a string.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters
{
    interface IChildFieldTypeRewriter : IDocumentRewriter
    {
        string NewType { get; }
    }
}
