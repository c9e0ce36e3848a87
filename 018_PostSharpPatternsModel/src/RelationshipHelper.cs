/*
 * Picks Child as the default relationship for types implementing IAggregatable or
 * IDynamicallyAdvisable, and Reference for all others; for example, a plain string defaults to
 * Reference.
 */
using PostSharp.Patterns.DynamicAdvising;
using System;

namespace PostSharp.Patterns.Model
{
    static class RelationshipHelper
    {
        internal static RelationshipKind GetDefaultRelationship(this Type type)
        {
            if (typeof(IAggregatable).IsAssignableFrom(type) ||
                typeof(IDynamicallyAdvisable).IsAssignableFrom(type))
            {
                return RelationshipKind.Child;
            }
            else
            {
                return RelationshipKind.Reference;
            }

        }
    }
}
