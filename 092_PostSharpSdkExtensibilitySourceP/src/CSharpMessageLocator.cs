/*
 * Maps a Roslyn symbol to a PostSharp message location that points at the name token of its source
 * declaration. GetMessageLocation walks up containing symbols until one has declaring syntax and
 * takes its first declaration. It then picks a token according to the syntax kind and hands that
 * token's location to ToMessageLocation. ToMessageLocation turns Roslyn's zero-based mapped line
 * span into one-based explicit coordinates. Null comes back when no symbol in the chain has
 * source, the syntax is null, or the span is invalid.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Sdk.Collections;
using System;

namespace PostSharp.Sdk.Extensibility.SourceParser
{
    public class CSharpMessageLocator
    {
        private static PostSharp.MessageLocation ToMessageLocation(Location location)
        {
            var lineSpan = location.GetMappedLineSpan();
            // Locations without a valid mapped span give null instead of made-up coordinates.
            if ( lineSpan.IsValid )
            {
                return PostSharp.MessageLocation.Explicit(lineSpan.Path, lineSpan.StartLinePosition.Line + 1, lineSpan.StartLinePosition.Character + 1,
                    lineSpan.EndLinePosition.Line + 1, lineSpan.EndLinePosition.Character + 1);
            }
            else
            {
                return null;
            }
        }

        public PostSharp.MessageLocation GetMessageLocation(ISymbol originatingSymbol)
        {
            // A symbol with no source declaration, such as one from metadata or an implicitly
            // declared default constructor, is replaced by its container, so that constructor
            // reports at its class. The loop ends on null if no symbol up the chain has source.
            while ( originatingSymbol != null && originatingSymbol.DeclaringSyntaxReferences.Length == 0)
            {
                originatingSymbol = originatingSymbol.ContainingSymbol;
            }

            if (originatingSymbol == null)
            {
                return null;
            }


            // Partial types and partial methods can have several declarations; only the first
            // reference is used.
            CSharpSyntaxNode syntaxNode = (CSharpSyntaxNode) originatingSymbol.DeclaringSyntaxReferences[0].GetSyntax();
            if (syntaxNode == null)
            {
                return null;
            }

            // Each case narrows the location to one identifying token, so the message marks a name
            // rather than the whole declaration with its attributes and body.
            switch (syntaxNode.CSharpKind())
            {
                // Fields and locals are declared through declarators, so the declarator's own
                // identifier is used rather than the whole declaration statement.
                case SyntaxKind.VariableDeclarator:
                    {
                        VariableDeclaratorSyntax variableDeclaratorSyntax = (VariableDeclaratorSyntax) syntaxNode;
                        return ToMessageLocation(variableDeclaratorSyntax.Identifier.GetLocation());
                    }

                // Enums, delegates and other kinds not listed here reach the default branch and
                // report the whole node.
                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:

                    {
                        TypeDeclarationSyntax typeDeclarationSyntax = (TypeDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(typeDeclarationSyntax.Identifier.GetLocation());
                    }

                case SyntaxKind.ConstructorDeclaration:
                    {
                        ConstructorDeclarationSyntax constructorDeclarationSyntax = (ConstructorDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(constructorDeclarationSyntax.Identifier.GetLocation());
                    }

                case SyntaxKind.MethodDeclaration:
                    {
                        MethodDeclarationSyntax methodDeclarationSyntax = (MethodDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(methodDeclarationSyntax.Identifier.GetLocation());
                    }

                // Operators have no identifier; the operator token, such as +, marks them.
                case SyntaxKind.OperatorDeclaration:
                    {
                        OperatorDeclarationSyntax operatorDeclarationSyntax = (OperatorDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(operatorDeclarationSyntax.OperatorToken.GetLocation());
                    }

                case SyntaxKind.ConversionOperatorDeclaration:
                    {
                        ConversionOperatorDeclarationSyntax conversionOperatorDeclarationSyntax = (ConversionOperatorDeclarationSyntax) syntaxNode;
                        // Conversion operators are named by their target type, so that type's
                        // location is used.
                        return ToMessageLocation(conversionOperatorDeclarationSyntax.Type.GetLocation());
                    }

                case SyntaxKind.PropertyDeclaration:
                    {
                        PropertyDeclarationSyntax propertyDeclarationSyntax = (PropertyDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(propertyDeclarationSyntax.Identifier.GetLocation());
                    }

                case SyntaxKind.IndexerDeclaration:
                    {
                        IndexerDeclarationSyntax indexerDeclarationSyntax = (IndexerDeclarationSyntax) syntaxNode;
                        // Indexers have no name, so their this keyword is used.
                        return ToMessageLocation(indexerDeclarationSyntax.ThisKeyword.GetLocation());
                    }

                case SyntaxKind.EventDeclaration:
                    {
                        EventDeclarationSyntax eventDeclarationSyntax = (EventDeclarationSyntax) syntaxNode;
                        return ToMessageLocation(eventDeclarationSyntax.Identifier.GetLocation());
                    }

                case SyntaxKind.Parameter:
                    {
                        ParameterSyntax parameterSyntax = (ParameterSyntax) syntaxNode;
                        return ToMessageLocation(parameterSyntax.Identifier.GetLocation());
                    }

                case SyntaxKind.TypeParameter:
                    {
                        TypeParameterSyntax typeParameterSyntax = (TypeParameterSyntax) syntaxNode;
                        return ToMessageLocation(typeParameterSyntax.Identifier.GetLocation());
                    }
                    
                // Type parameter lists and every unlisted kind break out to the whole-node
                // location below.
                case SyntaxKind.TypeParameterList:
                default:
                    break;
            }

            return ToMessageLocation(syntaxNode.GetLocation());
        }
    }
}
