/*
 * Finds the declaration a Visual Basic syntax node belongs to. Starting from the node, it climbs
 * parent links until it meets one of a fixed set of declaration kinds and returns that node, or
 * returns null once it has passed the tree's root. Only DefaultVisit is overridden, so Visit calls
 * for any node kind fall through to it.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    /// <summary>
    /// The visitor holds no state, so one instance can serve every call.
    /// </summary>
    [Immutable]
    internal class VisualBasicDeclaringNodeVisitor : Microsoft.CodeAnalysis.VisualBasic.VisualBasicSyntaxVisitor<Microsoft.CodeAnalysis.SyntaxNode>
    {
        public override Microsoft.CodeAnalysis.SyntaxNode DefaultVisit(Microsoft.CodeAnalysis.SyntaxNode node)
        {
            // Matching uses header statement kinds such as ClassStatement, not block kinds such as
            // ClassBlock, so block nodes are climbed past like any other node.
            switch (node.Kind())
            {
                // When the node is a declaration node, return it.
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.NamespaceStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.ModuleStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.StructureStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.InterfaceStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.ClassStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.EnumStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.EnumMemberDeclaration:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.SubStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.FunctionStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.SubNewStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.DelegateSubStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.DelegateFunctionStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.EventStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.OperatorStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.PropertyStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.GetAccessorStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.SetAccessorStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.AddHandlerAccessorStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.RemoveHandlerAccessorStatement:
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.FieldDeclaration:
                // A parameter counts as its own declaration, so a node inside a parameter stops
                // there rather than at the enclosing Sub or Function statement.
                case Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.Parameter:
                    return node;
                
                default:
                    // Otherwise, ask the parent node.
                    if (node.Parent != null)
                        return DefaultVisit(node.Parent);
                    else
                        return null;
            }
        }
    }
}
