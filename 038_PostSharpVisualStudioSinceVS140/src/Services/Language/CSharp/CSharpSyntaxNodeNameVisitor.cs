/*
 * Maps a C# declaration syntax node to a short name string by dispatching on node kind through
 * Roslyn's visitor. Type-like declarations, properties, events, accessors, fields and parameters
 * yield one token's text. Method-like declarations go through GetMethodName, which adds the
 * parameter list's text so that overloads get different names. Node kinds without an override fall
 * back to the base visitor's default result, which is null for string.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    /// <summary>
    /// The class holds no fields, so one instance can be shared between callers and reused across
    /// visits.
    /// </summary>
    [Immutable]
    internal class CSharpSyntaxNodeNameVisitor : CSharpSyntaxVisitor<string>
    {
        /// <summary>
        /// Returns the name as written, so a namespace declared as A.B yields the whole dotted text
        /// "A.B".
        /// </summary>
        public override string VisitNamespaceDeclaration( NamespaceDeclarationSyntax node )
        {
            return node.Name.ToString();
        }

        public override string VisitClassDeclaration( ClassDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitStructDeclaration( StructDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitEnumDeclaration( EnumDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitDelegateDeclaration( DelegateDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitInterfaceDeclaration( InterfaceDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitEnumMemberDeclaration( EnumMemberDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        /// <summary>
        /// Overloads differ only in their parameter text, so it forms part of the name.
        /// </summary>
        public override string VisitMethodDeclaration( MethodDeclarationSyntax node )
        {
            return GetMethodName( node.Identifier, node.ParameterList );
        }

        public override string VisitConstructorDeclaration( ConstructorDeclarationSyntax node )
        {
            // A static constructor and an instance constructor can share one class, so the static
            // modifier picks ".cctor" instead of ".ctor" to tell them apart.
            if (node.Modifiers.Any( x => x.Kind().Equals( SyntaxKind.StaticKeyword ) ))
            {
                return GetMethodName( ".cctor", node.ParameterList );
            }
            else
            {
                return GetMethodName( ".ctor", node.ParameterList );
            }
        }

        public override string VisitDestructorDeclaration( DestructorDeclarationSyntax node )
        {
            // The identifier is the class name; the tilde is a separate token and is not included.
            return node.Identifier.ToString();
        }

        public override string VisitConversionOperatorDeclaration( ConversionOperatorDeclarationSyntax node )
        {
            // The name is the keyword "implicit" or "explicit", so conversions are told apart only
            // by their parameter text.
            return GetMethodName( node.ImplicitOrExplicitKeyword, node.ParameterList );
        }

        public override string VisitOperatorDeclaration( OperatorDeclarationSyntax node )
        {
            // The operator symbol such as "+" stands in as the name.
            return GetMethodName( node.OperatorToken, node.ParameterList );
        }

        public override string VisitIndexerDeclaration( IndexerDeclarationSyntax node )
        {
            // Indexers have no identifier, so a "this" token is built to name them; their
            // parameter list is the bracketed form.
            return GetMethodName( SyntaxFactory.Identifier( "this" ), node.ParameterList );
        }

        public override string VisitPropertyDeclaration( PropertyDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitEventDeclaration( EventDeclarationSyntax node )
        {
            return node.Identifier.ToString();
        }

        public override string VisitAccessorDeclaration( AccessorDeclarationSyntax node )
        {
            // Yields the accessor keyword, such as "get", "set", "add" or "remove".
            return node.Keyword.ToString();
        }

        public override string VisitFieldDeclaration( FieldDeclarationSyntax node )
        {
            // A declaration such as int a, b; yields only "a".
            return node.Declaration.Variables.First().Identifier.ToString();
        }

        public override string VisitEventFieldDeclaration( EventFieldDeclarationSyntax node )
        {
            return node.Declaration.Variables.First().Identifier.ToString();
        }

        public override string VisitParameter( ParameterSyntax node )
        {
            return node.Identifier.ToString();
        }

        private string GetMethodName( string identifier, BaseParameterListSyntax parameters )
        {
            // The parameter list's own text keeps its delimiters and is placed inside the format's
            // parentheses. ToString drops only the outer trivia, so inner spacing carries over as
            // written.
            return string.Format( "{0}({1})", identifier, parameters );
        }

        private string GetMethodName( SyntaxToken identifier, BaseParameterListSyntax parameters )
        {
            return GetMethodName( identifier.ToString(), parameters );
        }
    }
}
