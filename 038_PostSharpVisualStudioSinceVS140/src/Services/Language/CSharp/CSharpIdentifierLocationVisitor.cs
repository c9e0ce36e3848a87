/*
 * Maps a C# declaration syntax node to the Location of the token that names it, so a caller can
 * point at a declaration's name rather than its whole span. A caller passes one node to Visit,
 * which dispatches to the matching override below, and the visitor does not descend into child
 * nodes. Node kinds without an override, and accessors with an unlisted keyword, fall through to
 * the base default, a null Location.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    /// <summary>
    /// Used to get the location information for a particular node in CSharp source.
    /// </summary>
    [Aggregatable]
    [Immutable]
    internal class CSharpIdentifierLocationVisitor : CSharpSyntaxVisitor<Location>
    {
        /// <summary>
        /// Cached value of the Property/Indexers accessors
        /// </summary>
        private static readonly ImmutableHashSet<string> validAccessors = ImmutableHashSet.Create("get", "set", "add", "remove");

        /// <summary>
        /// For a qualified name such as A.B.C, the location spans the whole dotted name, not only
        /// its last part.
        /// </summary>
        public override Location VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
        {
            // This is all rolled up into one because we want to capture the full name space of the result.
            // This is the only time we need this information
            return node.Name.GetLocation();
        }

        public override Location VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitStructDeclaration(StructDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitEnumDeclaration(EnumDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitDelegateDeclaration(DelegateDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        /// <summary>
        /// Fields and locals are handled one declarator at a time, since their declaration nodes
        /// have no override: in int a, b; both a and b are visited separately.
        /// </summary>
        public override Location VisitVariableDeclarator(VariableDeclaratorSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        /// <summary>
        /// The identifier here is the type name, and the leading tilde is not part of the location.
        /// </summary>
        public override Location VisitDestructorDeclaration(DestructorDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        /// <summary>
        /// Only events declared with accessor blocks use this node; field-like events are reached
        /// through their variable declarators.
        /// </summary>
        public override Location VisitEventDeclaration(EventDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        /// <summary>
        /// Operators have no identifier, so the operator keyword is used instead: for operator +
        /// the location covers the word operator, not the plus sign.
        /// </summary>
        public override Location VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            return node.OperatorKeyword.GetLocation();
        }

        public override Location VisitAccessorDeclaration(AccessorDeclarationSyntax node)
        {
            // The keyword's text is checked against the static set; any other keyword goes to the
            // base call, which returns a null Location.
            if (validAccessors.Contains(node.Keyword.ToString()))
            {
                return node.Keyword.GetLocation();
            }

            return base.VisitAccessorDeclaration(node);
        }

        public override Location VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            // Indexers have no name, so the this keyword marks them.
            return node.ThisKeyword.GetLocation();
        }

        public override Location VisitParameter(ParameterSyntax node)
        {
            return node.Identifier.GetLocation();
        }

        public override Location VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
        {
            // For implicit operator int, the location is the operator keyword, not implicit or
            // int.
            return node.OperatorKeyword.GetLocation();
        }
    }
}
