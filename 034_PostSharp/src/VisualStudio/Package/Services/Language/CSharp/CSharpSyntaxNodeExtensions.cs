/*
 * Syntax-only checks on C# declarations for declared accessors and constructors, looking at source
 * text and child nodes without any semantic model.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    public static class CSharpSyntaxNodeExtensions
    {
        public static bool HasAccessor( this BasePropertyDeclarationSyntax property, string accessorKeyword )
        {
            // Expression-bodied properties have no AccessorList, so they report no accessors.
            // Keywords are compared ordinally, so "get" matches but "Get" does not.
            return ((property.AccessorList != null) && (property.AccessorList.Accessors.Any( x => x.Keyword.Text.Equals( accessorKeyword, StringComparison.Ordinal ) )));
        }

        public static bool HasNonDefaultConstructor( this TypeDeclarationSyntax node )
        {
            // Only direct child nodes are scanned, so constructors of nested types are excluded.
            // Any declared constructor counts, parameterless or not.
            var constructors = node.ChildNodes().OfType<ConstructorDeclarationSyntax>();
            return constructors.Any();
        }

        public static bool HasOnAdd( this EventDeclarationSyntax @event )
        {
            return @event.HasAccessor( "add" );
        }

        public static bool HasOnRemove( this EventDeclarationSyntax @event )
        {
            return @event.HasAccessor( "remove" );
        }

        public static bool HasGetter( this PropertyDeclarationSyntax property )
        {
            return property.HasAccessor( "get" );
        }

        public static bool HasSetter( this PropertyDeclarationSyntax property )
        {
            return property.HasAccessor( "set" );
        }
    }
}
