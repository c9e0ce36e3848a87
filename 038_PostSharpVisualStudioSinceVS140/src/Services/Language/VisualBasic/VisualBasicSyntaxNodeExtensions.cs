/*
 * Extension methods answer questions about a VB declaration statement by looking at the block node
 * that contains it: whether a class declares constructors, and whether a property or event
 * declares a given accessor. A statement whose parent is not the expected block kind, such as a
 * property or event written without a block, always yields false.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    public static class VisualBasicSyntaxNodeExtensions
    {
        public static bool HasNonDefaultConstructor(this TypeStatementSyntax node)
        {
            // Only class blocks are examined, so a Structure with a Sub New still returns false.
            // Any constructor block counts, whatever its parameters.
            var parentNode = node.Parent as ClassBlockSyntax;
            return parentNode != null
                   && parentNode.ChildNodes().OfType<ConstructorBlockSyntax>().Any();
        }

        public static bool HasAccessor(this PropertyStatementSyntax node, string accessorName)
        {
            var parentNode = node.Parent as PropertyBlockSyntax;
            return parentNode != null
                   && parentNode.ChildNodes()
                                .OfType<AccessorBlockSyntax>()
                                .Where(x => x.AccessorStatement.AccessorKeyword.ToString().Equals(accessorName, StringComparison.OrdinalIgnoreCase))
                                .Any();
        }

        public static bool HasAccessor(this EventStatementSyntax node, string accessorName)
        {
            var parentNode = node.Parent as EventBlockSyntax;
            return parentNode != null
                   && parentNode.ChildNodes()
                                .OfType<AccessorBlockSyntax>()
                                .Where(x => x.AccessorStatement.AccessorKeyword.ToString().Equals(accessorName, StringComparison.OrdinalIgnoreCase))
                                .Any();
        }

        public static bool HasGetter(this PropertyStatementSyntax node)
        {
            return node.HasAccessor("Get");
        }

        public static bool HasSetter(this PropertyStatementSyntax node)
        {
            return node.HasAccessor("Set");
        }

        public static bool HasAdder(this EventStatementSyntax node)
        {
            return node.HasAccessor("AddHandler");
        }

        public static bool HasRemover(this EventStatementSyntax node)
        {
            return node.HasAccessor("RemoveHandler");
        }

        public static bool HasRaiser(this EventStatementSyntax node)
        {
            // Matches against the RaiseEvent keyword, which the shorthand HasAdder and HasRemover
            // likewise do for their own accessors.
            return node.HasAccessor("RaiseEvent");
        }
    }
}
