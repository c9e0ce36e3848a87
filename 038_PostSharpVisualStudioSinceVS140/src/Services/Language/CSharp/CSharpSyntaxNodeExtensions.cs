using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    /// <summary>
    /// CSharp extensions to test current syntax node states.
    /// </summary>
    public static class CSharpSyntaxNodeExtensions
    {
        /// <summary>
        /// Determines whether a given property has an accessor declaration.
        /// </summary>
        /// <param name="property">Property to test.</param>
        /// <param name="accessorKeyword">Accessor keyword <c>get</c> or <c>set</c>.</param>
        /// <returns>True, if the property has a given accessor, false otherwise.</returns>
        public static bool HasAccessor(this BasePropertyDeclarationSyntax property, string accessorKeyword)
        {
            // A property declared with an expression body has no accessor list and yields false
            // for every keyword. Comparison is ordinal and case-sensitive, so the keyword must be
            // passed in lower case.
            return property.AccessorList != null && property.AccessorList.Accessors.Any(x => x.Keyword.Text.Equals(accessorKeyword));
        }

        /// <summary>
        /// Determines whether a given type declares a constructor.
        /// </summary>
        /// <param name="node">Type declaration node.</param>
        public static bool HasNonDefaultConstructor(this TypeDeclarationSyntax node)
        {
            // Only direct children are inspected, so constructors of nested types are not counted.
            var constructors = node.ChildNodes().OfType<ConstructorDeclarationSyntax>();

            // True for any explicitly declared constructor, including a parameterless or static
            // one; the compiler-supplied default constructor has no syntax and is never seen.
            var result = constructors.Any();

            return result;
        }

        /// <summary>
        /// Determines whether a given event has an OnAdd accessor.
        /// </summary>
        public static bool HasOnAdd(this EventDeclarationSyntax @event)
        {
            // Field-like events have no accessor list and so return false here.
            return @event.HasAccessor("add");
        }

        /// <summary>
        /// Determines whether a given event has an OnRemove accessor.
        /// </summary>
        public static bool HasOnRemove(this EventDeclarationSyntax @event)
        {
            return @event.HasAccessor("remove");
        }

        /// <summary>
        /// Determines whether a given property has a <c>Get</c> declaration.
        /// </summary>
        public static bool HasGetter(this PropertyDeclarationSyntax property)
        {
            return property.HasAccessor("get");
        }

        /// <summary>
        /// Determines whether a given property has a <c>Set</c> declaration.
        /// </summary>
        public static bool HasSetter(this PropertyDeclarationSyntax property)
        {
            return property.HasAccessor("set");
        }
    }
}
