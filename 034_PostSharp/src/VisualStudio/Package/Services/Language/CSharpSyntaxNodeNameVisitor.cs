/*
 * Turns a single C# declaration or parameter syntax node into the short text used as one segment
 * of a node identifier. Type, enum member, property, event and parameter nodes give their
 * identifier token text. Method-like members add their parameter list through GetMethodName, so
 * that overloads produce different segments. Node kinds without an override fall back to the base
 * visitor, which returns null for a string result.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    internal class CSharpSyntaxNodeNameVisitor : CSharpSyntaxVisitor<string>
    {
        public override string VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
        {
            // Name is the qualified name as written, so a declaration of A.B yields the dotted
            // text rather than a single segment.
            return node.Name.ToString();
        }
        public override string VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitStructDeclaration(StructDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitEnumDeclaration(EnumDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitDelegateDeclaration(DelegateDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitEnumMemberDeclaration(EnumMemberDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            return GetMethodName(node.Identifier, node.ParameterList);
        }
        public override string VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            // Static and instance constructors take the runtime metadata names .cctor and .ctor,
            // because a constructor's own identifier is only the class name.
            bool isStatic = false;

            isStatic = node.Modifiers.Any(x => (SyntaxKind)x.Kind() == SyntaxKind.StaticKeyword);

            if (isStatic)
            {
                return GetMethodName(".cctor", node.ParameterList);
            }
            else
            {
                return GetMethodName(".ctor", node.ParameterList);
            }

        }
        public override string VisitDestructorDeclaration(DestructorDeclarationSyntax node)
        {
            // A destructor's identifier token is the class name, without the tilde and with no
            // parameter list.
            return node.Identifier.ToString();
        }
        public override string VisitConversionOperatorDeclaration(ConversionOperatorDeclarationSyntax node)
        {
            // The name is the implicit or explicit keyword, so two conversion operators of the
            // same kind differ only by their parameter list text.
            return GetMethodName(node.ImplicitOrExplicitKeyword, node.ParameterList);
        }
        public override string VisitOperatorDeclaration(OperatorDeclarationSyntax node)
        {
            // Uses the operator symbol token, such as + or ==.
            return GetMethodName(node.OperatorToken, node.ParameterList);
        }
        public override string VisitIndexerDeclaration(IndexerDeclarationSyntax node)
        {
            // Indexers have no identifier token, so one named this is created. Their parameter
            // list is the bracketed kind, which is why the helpers take BaseParameterListSyntax.
            return GetMethodName(SyntaxFactory.Identifier("this"), node.ParameterList);
        }
        public override string VisitPropertyDeclaration(PropertyDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitEventDeclaration(EventDeclarationSyntax node)
        {
            return node.Identifier.ToString();
        }
        public override string VisitAccessorDeclaration(AccessorDeclarationSyntax node)
        {
            // Gives the accessor keyword (get, set, add or remove), which the identifier visitor
            // reaches below its property, indexer or event.
            return node.Keyword.ToString();
        }
        public override string VisitFieldDeclaration(FieldDeclarationSyntax node)
        {
            // A declaration such as int a, b; yields only a, the first declared variable.
            return node.Declaration.Variables.First().Identifier.ToString();
        }
        public override string VisitEventFieldDeclaration(EventFieldDeclarationSyntax node)
        {
            return node.Declaration.Variables.First().Identifier.ToString();
        }
        public override string VisitParameter(ParameterSyntax node)
        {
            return node.Identifier.ToString();
        }

        /// <summary>
        /// Appends the parameter list's source text after the name, so the parameter types and
        /// names as written both become part of the segment.
        /// </summary>
        private string GetMethodName(string identifier, BaseParameterListSyntax parameters)
        {
            return string.Format("{0}({1})", identifier, parameters.ToString());
        }

        private string GetMethodName(SyntaxToken identifier, BaseParameterListSyntax parameters)
        {
            return GetMethodName(identifier.ToString(), parameters);
        }
    }
}
