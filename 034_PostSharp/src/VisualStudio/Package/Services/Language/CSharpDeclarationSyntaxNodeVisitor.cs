/*
 * Starting from any syntax node, this visitor climbs parent links until it reaches a declaration,
 * then records that declaration and the span of the token that names it. DefaultVisit handles
 * every node kind that has no override by visiting the node's parent. Each override stores
 * DeclaringNode and IdentifierSpan and returns without climbing further, so the innermost
 * enclosing declaration wins. If the climb reaches the root without a match, both properties keep
 * whatever values they held before.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    public class CSharpDeclarationSyntaxNodeVisitor : CSharpSyntaxVisitor
    {
        /// <summary>
        /// Keyword texts that VisitAccessorDeclaration accepts; an accessor is matched by comparing
        /// its keyword token's text against this set.
        /// </summary>
        private static readonly HashSet<string> validAccessors = new HashSet<string> { "get", "set", "add", "remove" };

        /// <summary>
        /// Null until some declaration is matched, and never cleared afterward, so a reused
        /// instance can still carry an earlier result.
        /// </summary>
        public TextSpan? IdentifierSpan { get; private set; }
        public SyntaxNode DeclaringNode { get; private set; }

        public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Name.Span;
        }

        public override void VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitStructDeclaration(StructDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitEnumDeclaration(EnumDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitDelegateDeclaration(DelegateDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        /// <summary>
        /// This also matches local variables, since they declare through declarators too. A field
        /// declaration has no override, so a node inside a field's type climbs past it to the
        /// enclosing type.
        /// </summary>
        public override void VisitVariableDeclarator(VariableDeclaratorSyntax node)
        {
            DeclaringNode = node;
            // Only the identifier is used, so the span excludes any initializer, for example
            // "x" rather than "x = 1".
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        /// <summary>
        /// The identifier is the type name after the tilde; for "~Foo()" the span covers "Foo".
        /// </summary>
        public override void VisitDestructorDeclaration(DestructorDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitEventDeclaration(EventDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            DeclaringNode = node;
            // The span covers the "operator" keyword, not the operator symbol; in "operator
            // +(...)" only "operator" is included.
            IdentifierSpan = node.OperatorKeyword.Span;
        }

        public override void VisitAccessorDeclaration(AccessorDeclarationSyntax node)
        {
            // For any other keyword, neither property changes and the parent is not visited, so
            // the climb ends here with no match.
            if (validAccessors.Contains(node.Keyword.ToString()))
            {
                DeclaringNode = node;
                IdentifierSpan = node.Keyword.Span;
            }
        }

        public override void VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            DeclaringNode = node;
            // Indexers have no identifier token, so the span covers the this keyword.
            IdentifierSpan = node.ThisKeyword.Span;
        }

        /// <summary>
        /// A node inside a parameter list, including one in the parameter's type, resolves to the
        /// parameter rather than to the member that owns it.
        /// </summary>
        public override void VisitParameter(ParameterSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.Identifier.Span;
        }

        public override void VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
        {
            DeclaringNode = node;
            IdentifierSpan = node.OperatorKeyword.Span;
        }

        public override void DefaultVisit(SyntaxNode node)
        {
            // For example, a name used in an expression inside a method body climbs through the
            // statement and the block to the MethodDeclarationSyntax, unless a variable declarator
            // encloses it first.
            if (node.Parent != null)
                Visit(node.Parent);
        }
    }
}
