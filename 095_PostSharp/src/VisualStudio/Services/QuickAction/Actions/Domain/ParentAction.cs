/*
 * Declares the Parent fix offered by the member-relationship diagnostics. Its body is empty, so
 * apart from [Freezable] it relies entirely on MemberRelationshipAction.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Code;
using PostSharp.VisualStudio.Services.CodeEditing.Roslyn;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.VisualStudio.Services.CodeEditing;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    class ParentAction : MemberRelationshipAction
    {
    }
}
