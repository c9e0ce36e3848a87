/*
 * Base for rules that map a field to an optional relationship, with a helper that matches a type
 * or any of its base classes by full name.
 */
using PostSharp.Reflection;
using System;
using System.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    public abstract class FieldRule
    {
        public abstract RelationshipInfo? GetRelationshipInfo(FieldInfo field);

        /// <summary>
        /// Compares full names rather than Type objects, and recurses up the base chain until it
        /// finds a match or runs out of base types.
        /// </summary>
        internal static bool IsDerivedFrom(System.Type type, string baseTypeName)
        {
            if (type.FullName == baseTypeName)
            {
                return true;
            }

            Type baseType = type.GetBaseType();
            return baseType != null && IsDerivedFrom(baseType, baseTypeName);
        }
    }
}
