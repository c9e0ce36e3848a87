/*
 * Thin wrappers over Type, MemberInfo and MethodBase members, each a single expression with no
 * state. Some are extension methods and others plain static calls, so a caller must use the form
 * each one declares.
 */
using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Reflection queries that the pattern libraries make through one place, so that they read the same on every
    /// framework (where the type-information API differs).
    /// </summary>
    public static class ReflectionApiWrapper
    {
        public static Assembly GetAssembly( this Type type ) => type.Assembly;

        public static Type GetBaseType( this Type type ) => type.BaseType;

        /// <summary>
        /// A closed generic such as List&lt;int&gt; maps to List&lt;&gt;. A generic definition maps
        /// to itself, and a non-generic type comes back unchanged.
        /// </summary>
        public static Type GetTypeDefinition( Type type ) => type.IsGenericType ? type.GetGenericTypeDefinition() : type;

        public static Type GetAttributeType( CustomAttributeData attribute ) => attribute.AttributeType;

        public static string FullName( Type type ) => type.FullName;

        /// <summary>
        /// A member with no declaring type gives just its name. Otherwise, method Bar of type N.Foo
        /// gives "N.Foo.Bar".
        /// </summary>
        public static string FullName( MemberInfo member ) => member.DeclaringType == null ? member.Name : member.DeclaringType.FullName + "." + member.Name;

        public static bool IsEnum( Type type ) => type.IsEnum;

        public static bool IsPrimitive( Type type ) => type.IsPrimitive;

        public static bool IsValueType( this Type type ) => type.IsValueType;

        public static bool IsSealed( Type type ) => type.IsSealed;

        public static bool IsGenericType( this Type type ) => type.IsGenericType;

        public static bool IsGenericTypeDefinition( Type type ) => type.IsGenericTypeDefinition;

        /// <summary>
        /// A method must carry the special-name flag and the ordinal "get_" prefix. An ordinary
        /// method the user named get_X gives false.
        /// </summary>
        public static bool IsPropertyGetter( this MethodBase method ) => method.IsSpecialName && method.Name.StartsWith( "get_", StringComparison.Ordinal );

        public static bool IsPropertySetter( MethodBase method ) => method.IsSpecialName && method.Name.StartsWith( "set_", StringComparison.Ordinal );

        /// <summary>
        /// The raise_ prefix counts too, so an event's raise method is also treated as an accessor,
        /// not only its add and remove methods.
        /// </summary>
        public static bool IsEventAccessor( this MethodBase method )
            => method.IsSpecialName && ( method.Name.StartsWith( "add_", StringComparison.Ordinal ) || method.Name.StartsWith( "remove_", StringComparison.Ordinal ) ||
                                         method.Name.StartsWith( "raise_", StringComparison.Ordinal ) );
    }
}
