/*
 * Names reusable BindingFlags combinations for reflection lookups, which differ in visibility, in
 * static versus instance scope, and in whether inherited members are included.
 */
using System.Reflection;

namespace PostSharp.Patterns.Model.Common
{
    internal static class BindingFlagsSet
    {
        /// <summary>
        /// FlattenHierarchy adds inherited public and protected static members, but private members
        /// of base types are still not returned.
        /// </summary>
        public const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
        /// <summary>
        /// DeclaredOnly excludes inherited members, so only members declared on the type itself are
        /// found.
        /// </summary>
        public const BindingFlags AllInstanceDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance;
        public const BindingFlags PublicInstanceDeclared = BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance;
        public const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;
        public const BindingFlags AllInstance = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
    }
}
