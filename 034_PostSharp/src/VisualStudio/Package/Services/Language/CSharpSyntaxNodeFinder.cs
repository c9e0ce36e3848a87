/*
 * This finder walks down from a root to locate the declaration that a SyntaxNodeIdentifier path
 * names. The identifier is used as a stack with the outermost name on top. At each
 * declaration-kind node, CSharpSyntaxNodeNameVisitor supplies that node's name; on a match, the
 * name is popped and the node's children are searched for the rest. Other node kinds pass the
 * search through to their children. The first non-null result in document order is returned, and
 * the stack is shared state that the search mutates.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    internal class CSharpSyntaxNodeFinder : CSharpSyntaxVisitor<SyntaxNode>
    {
        /// <summary>
        /// This holds the names still to match and is shared by every recursive call. After a
        /// successful find it is left empty.
        /// </summary>
        private SyntaxNodeIdentifier identification;
        private readonly CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();

        public SyntaxNode Visit(SyntaxNode root, SyntaxNodeIdentifier identification)
        {
            this.identification = identification;
            // Only the root's children are tested, so the root itself is never compared with the
            // path.
            foreach (SyntaxNode child in root.ChildNodes().Select(c => Visit(c)).Where(c => c != null))
            {
                return child;
            }
            return null;
        }

        /// <summary>
        /// Tracing path N, C, M with N on top: namespace N matches and leaves C on top, class C
        /// leaves M, and method M empties the stack and is returned. If C has no M, C is pushed
        /// back, null is returned, and the siblings that follow are tried.
        /// </summary>
        private SyntaxNode Visit(string name, SyntaxNode node)
        {
            if (identification.Any() && name == identification.Peek())
            {
                // Popped before descending, and pushed back when the subtree yields nothing,
                // so a failed branch leaves the path whole for the siblings that follow.
                identification.Pop();
                if (identification.Any())
                {
                    foreach (var child in node.ChildNodes().Select(c => Visit(c)).Where(c => c != null))
                    {
                        return child;
                    }
                    identification.Push(name);
                }
                else
                {
                    return node;
                }
            }
            return null;
        }

        public override SyntaxNode DefaultVisit(SyntaxNode node)
        {
            // The listed kinds are compared with the path by name. Any other kind, such as the
            // compilation unit or a block, consumes no name and only has its children searched.
            switch (node.Kind())
            {
                case SyntaxKind.NamespaceDeclaration:
                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.EventFieldDeclaration:
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.EventDeclaration:
                case SyntaxKind.IndexerDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                case SyntaxKind.Parameter:
                    return Visit(nameVisitor.Visit(node), node);
                default:
                    // Select is lazy, so the loop stops at the first non-null result. Later
                    // children are never visited and cannot disturb the stack.
                    foreach (SyntaxNode child in node.ChildNodes().Select(c => Visit(c)).Where(c => c != null))
                    {
                        return child;
                    }
                    return null;
            }
        }
    }
}
