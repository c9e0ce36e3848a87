/*
 * Builds an identifier for a C# syntax node by walking from the node up through its ancestors and
 * collecting the name of each declaration or parameter it passes. Visit records a name when the
 * node's kind is in its list, using the name visitor. DefaultVisit then moves to the parent and
 * calls Visit again, stopping at the root, whose Parent is null. Names therefore accumulate
 * innermost first, and GetIdentification wraps the list once the walk is done.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    internal class CSharpSyntaxNodeIdentifierVisitor : CSharpSyntaxVisitor
    {
        readonly CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();
        /// <summary>
        /// Shared across the whole walk and never cleared, so one instance identifies one node;
        /// visiting a second node appends to the same list.
        /// </summary>
        readonly List<string> parentNames = new List<string>(capacity: 8);

        /// <summary>
        /// After the visit, get back the result is such way
        /// </summary>
        public SyntaxNodeIdentifier GetIdentification()
        {
            return new SyntaxNodeIdentifier(parentNames);
        }

        public override void DefaultVisit(Microsoft.CodeAnalysis.SyntaxNode node)
        {
            if (node.Parent != null)
            {
                this.Visit(node.Parent);
            }
        }

        public override void Visit(Microsoft.CodeAnalysis.SyntaxNode node)
        {
            switch (node.Kind())
            {
                case SyntaxKind.NamespaceDeclaration:
                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.IndexerDeclaration:
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.EventDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.EventFieldDeclaration:
                case SyntaxKind.Parameter:
                    // For a parameter x of method M in class C in namespace N, the list ends up as
                    // x, then M's name, then C, then N, because each name is added before moving
                    // to the parent.
                    this.parentNames.Add(this.nameVisitor.Visit(node));
                    break;
            }
            this.DefaultVisit(node);
        }
    }
}
