/*
 * Translates between Roslyn syntax and the Visual Studio automation code model.
 * RoslynMetadataNameFactory turns a declaration's namespace and type name into a metadata-style
 * name. RoslyMappingService takes a syntax node's start position and its syntax kind, maps the
 * kind to a DTE element kind, and asks PositionToCodeElementMappingService for the code element of
 * that kind at that position. It looks the element up either through a supplied FileCodeModel or
 * through the editor text buffer behind the node's syntax tree.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.VisualStudio.Text;
using Microsoft.CodeAnalysis.Text;
using EnvDTE;


namespace PostSharp.VisualStudio.Package.Services
{
    internal static class RoslynMetadataNameFactory
    {
        public static string CreateTypeName( PostSharp.VisualStudio.Model.Code.TypeDeclarationInfo declaration )
        {
            string typeName;
            // Generic arity is the number of commas after the first '<' plus one, so "Pair<K,V>"
            // gives "Pair`2"; a name with no '<', or with '<' at index 0, is kept unchanged.
            var s = declaration.TypeName.IndexOf('<');
            if (s > 0)
            {
                var count = declaration.TypeName.Skip(s).Count(c => c == ',') + 1;
                typeName = $"{declaration.TypeName.Substring(0,s)}`{count}";
            }
            else
                typeName = declaration.TypeName;

            // Dots left in the type name become '+', the nested-type separator, so namespace "A.B"
            // and type "Outer.Inner" give "A.B.Outer+Inner".
            return declaration.Namespace + "." + typeName.Replace(".", "+");
        }
    }


    internal static class RoslyMappingService
    {
        public static CodeElement GetCodeElement( SyntaxNode node, FileCodeModel fileCodeModel )
        {
            // Roslyn line and character positions are zero-based, so both are passed to the
            // mapping service plus one.
            var span = node.GetLocation().GetLineSpan();

            // The one-element array limits the search to the single DTE kind derived from the
            // node's syntax kind.
            return PostSharp.VisualStudio.Services.PositionToCodeElementMappingService.GetCodeElementAtPosition( fileCodeModel,
                                                                                                                 span.StartLinePosition.Line + 1,
                                                                                                                 span.StartLinePosition.Character + 1, new[] { ToDteElementType( node.CSharpKind() ) } );
        }

        public static CodeElement GetCodeElement( SyntaxNode node )
        {
            var text = node.SyntaxTree.GetText();

            // Returns null when the syntax tree's text is not backed by an editor text buffer,
            // since the lookup below needs one.
            var textBuffer = text.Container.TryGetTextBuffer();
            if ( textBuffer == null )
                return null;
            
            var span = node.GetLocation().GetLineSpan();

            return PostSharp.VisualStudio.Services.PositionToCodeElementMappingService.GetCodeElementAtPosition( textBuffer,
                                                                                                                 span.StartLinePosition.Line + 1,
                                                                                                                 span.StartLinePosition.Character + 1, new[] { ToDteElementType(node.CSharpKind()) }, null );
        }

        /// <summary>
        /// Every method-like kind, including operators, constructors, destructors and all four
        /// accessor kinds, counts as a function; any kind not listed yields vsCMElementOther.
        /// </summary>
        private static vsCMElement ToDteElementType( SyntaxKind kind )
        {
            switch ( kind )
            {
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                    return vsCMElement.vsCMElementFunction;

                // Field-like events and events with explicit accessors both map to
                // vsCMElementEvent.
                case SyntaxKind.EventFieldDeclaration:
                    return vsCMElement.vsCMElementEvent;
                // A single variable declarator, an enum member and a whole field declaration all
                // map to vsCMElementVariable.
                case SyntaxKind.VariableDeclarator:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.FieldDeclaration:
                    return vsCMElement.vsCMElementVariable;
                case SyntaxKind.EventDeclaration:
                    return vsCMElement.vsCMElementEvent;
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.IndexerDeclaration:
                    return vsCMElement.vsCMElementProperty;
                case SyntaxKind.Parameter:
                    return vsCMElement.vsCMElementParameter;
                case SyntaxKind.ClassDeclaration:
                    return vsCMElement.vsCMElementClass;
                case SyntaxKind.StructDeclaration:
                    return vsCMElement.vsCMElementStruct;
                case SyntaxKind.EnumDeclaration:
                    return vsCMElement.vsCMElementEnum;
                case SyntaxKind.DelegateDeclaration:
                    return vsCMElement.vsCMElementDelegate;
                case SyntaxKind.NamespaceDeclaration:
                    return vsCMElement.vsCMElementNamespace;
                case SyntaxKind.InterfaceDeclaration:
                    return vsCMElement.vsCMElementInterface;
                default:
                    return vsCMElement.vsCMElementOther;
            }
        }

    }
}
