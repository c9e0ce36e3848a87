/*
 * Finds a Visual Basic syntax node by following a path of declaration names held in a
 * SyntaxNodeIdentifier, checking the next expected name with Peek. The public Visit stores the
 * identifier and walks the root's children. DefaultVisit passes through nodes without a name; at
 * named declarations it asks the name visitor for the name and hands it to the private Visit. That
 * method pops a matching name, then either searches deeper or returns the node once no names
 * remain. The search consumes the identifier as it goes.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    [ThreadAffine]
    internal class VisualBasicSyntaxNodeFinder : VisualBasicSyntaxVisitor<SyntaxNode>
    {
        /// <summary>
        /// Names still to match; each match pops one, so a search shrinks it.
        /// </summary>
        [Reference]
        private SyntaxNodeIdentifier identification;

        public SyntaxNode Visit(SyntaxNode root, SyntaxNodeIdentifier identification)
        {
            // The first non-null result among the root's children ends the search; null means no
            // node matched the path.
            this.identification = identification;
            foreach (var child in root.ChildNodes())
            {
                SyntaxNode node = Visit(child);
                if (node != null)
                {
                    return node;
                }
            }
            return null;
        }

        private SyntaxNode Visit(string name, SyntaxNode node)
        {
            // A named node whose name differs from the expected one returns null, so its subtree
            // is skipped.
            if (identification.Any() && name == identification.Peek())
            {
                identification.Pop();
                // Example: with N then C left, matching N leaves C, so N's children are searched
                // for C; matching C empties the identifier and returns that node.
                if (identification.Any())
                {
                    foreach (var child in node.ChildNodes())
                    {
                        SyntaxNode foundNode = Visit(child);
                        if (foundNode != null)
                        {
                            return foundNode;
                        }
                    }
                }
                else
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Created once and reused to read each declaration's name.
        /// </summary>
        [Child]
        private VisualBasicSyntaxNodeNameVisitor nameVisitor = new VisualBasicSyntaxNodeNameVisitor();

        public override SyntaxNode DefaultVisit(SyntaxNode node)
        {
            // These kinds carry a name, so they are matched against the identifier rather than
            // walked through.
            switch (((SyntaxNode)node).Kind())
            {
                case SyntaxKind.NamespaceStatement:
                case SyntaxKind.ModuleStatement:
                case SyntaxKind.StructureStatement:
                case SyntaxKind.InterfaceStatement:
                case SyntaxKind.ClassStatement:
                case SyntaxKind.EnumStatement:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.SubStatement:
                case SyntaxKind.FunctionStatement:
                case SyntaxKind.SubNewStatement:
                case SyntaxKind.DelegateSubStatement:
                case SyntaxKind.DelegateFunctionStatement:
                case SyntaxKind.EventStatement:
                case SyntaxKind.OperatorStatement:
                case SyntaxKind.PropertyStatement:
                case SyntaxKind.GetAccessorStatement:
                case SyntaxKind.SetAccessorStatement:
                case SyntaxKind.AddHandlerAccessorStatement:
                case SyntaxKind.RemoveHandlerAccessorStatement:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.Parameter:
                    return Visit(nameVisitor.Visit(node), node);
            }
            // Other nodes are transparent: their children are searched in order until one yields a
            // node.
            foreach (var child in node.ChildNodes())
            {
                SyntaxNode foundNode = Visit(child);
                if (foundNode != null)
                {
                    return foundNode;
                }
            }
            return null;
        }
    }
}
