/*
 * Finds the C# syntax node that a SyntaxNodeIdentifier names, walking the tree one declaration
 * level at a time. Each child is dispatched through the base visitor into DefaultVisit.
 * Declarations are named by the name visitor and matched against the identifier's next name, while
 * other nodes pass the search on to their children. Matching pops names, and a branch that finds
 * nothing pushes its name back.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    [ThreadAffine]
    class CSharpSyntaxNodeFinder : CSharpSyntaxVisitor<SyntaxNode>
    {
        /// <summary>
        /// Remaining path of names, shared by every step of one search.
        /// </summary>
        [Reference]
        private SyntaxNodeIdentifier identification;
        [Child]
        private CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();

        public SyntaxNode Visit([Required] SyntaxNode root, [Required] SyntaxNodeIdentifier identification)
        {
            // The passed identifier is not copied, so a successful search leaves its matched names
            // popped.
            this.identification = identification;

            foreach (var node in root.ChildNodes())
            {
                var x = Visit(node);
                if (x != null)
                    return x;
            }

            return null;
        }

        /// <summary>
        /// For example, with names N, C, M remaining, namespace N pops N, class C pops C, and
        /// method M pops the last name and is returned.
        /// </summary>
        private SyntaxNode Visit(string name, SyntaxNode node)
        {
            if (identification.Any() && name == identification.Peek())
            {
                identification.Pop();

                if (identification.Any())
                {
                    foreach (var childNode in node.ChildNodes())
                    {
                        var x = Visit(childNode);
                        if (x != null)
                            return x;
                    }
                    // Restores the popped name so sibling declarations can still match it after
                    // this branch fails.
                    identification.Push(name);
                }
                else
                    return node;
            }

            return null;
        }

        public override SyntaxNode DefaultVisit(SyntaxNode node)
        {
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
                    // A declaration whose name does not match returns null without searching its
                    // children.
                    return Visit(nameVisitor.Visit(node), node);
                default:
                    // Other nodes add no path level: their children are matched against the same
                    // next name.
                    foreach (var childNode in node.ChildNodes())
                    {
                        var x = Visit(childNode);
                        if (x != null)
                            return x;
                    }
                    break;
            }

            return null;
        }
    }
}
