/*
 * Walks a C# syntax tree to find the declaration named by a path of names held in a
 * SyntaxNodeIdentifier, which is used as a stack whose top is the outermost name still to match.
 * The public Visit searches the root's children, and DefaultVisit sends each node either to name
 * matching or deeper into its children. Each match pops one name and searches that node's
 * children. A failed branch pushes its name back, and the node that matches the last name is
 * returned.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [ThreadAffine]
    internal class CSharpSyntaxNodeFinder : CSharpSyntaxVisitor<SyntaxNode>
    {
        [Reference]
        private SyntaxNodeIdentifier identification;
        [Child] private CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();

        public SyntaxNode Visit(SyntaxNode root, SyntaxNodeIdentifier identification)
        {
            // The identifier is shared, mutable state for the whole search: on success it is left
            // empty, and on failure every popped name has been restored.
            this.identification = identification;

            foreach (SyntaxNode child in root.ChildNodes())
            {
                SyntaxNode found = this.Visit(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        private SyntaxNode Visit(string name, SyntaxNode node)
        {
            // With a path such as N, C, M, namespace N matches first, C is then sought among its
            // children, and M among C's children.
            if (identification.Any() && name == identification.Peek())
            {
                identification.Pop();
                if (identification.Any())
                {
                    foreach (SyntaxNode child in node.ChildNodes())
                    {
                        SyntaxNode found = this.Visit(child);
                        if (found != null)
                            return found;
                    }
                    // Restores the popped name so a later sibling with the same name, such as an
                    // overload, can still be tried.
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
            switch (node.Kind())
            {
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.NamespaceDeclaration:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.EventFieldDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.EventDeclaration:
                case SyntaxKind.IndexerDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                case SyntaxKind.Parameter:
                    // A named declaration that does not match returns null without searching its
                    // children, so only the matched path is followed.
                    return this.Visit(this.nameVisitor.Visit(node), node);

                default:
                    // Unnamed nodes, such as lists or blocks, are passed through so that
                    // declarations nested inside them are still reached.
                    foreach (SyntaxNode child in node.ChildNodes())
                    {
                        SyntaxNode found = this.Visit(child);
                        if (found != null)
                            return found;
                    }

                    break;
            }
            return null;
        }
    }
}
