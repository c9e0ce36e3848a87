/*
 * Reflection helpers used by the constraints. They cover accessor detection by name prefix,
 * interface-map lookups that find which interfaces a method implements, generated-code checks and
 * a base-type walk. The interface helpers build InterfaceMapping values from the method's
 * declaring type and compare each TargetMethods entry with the method using ==.
 */
using System;
using System.Linq;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    public static class ReflectionExtensions
    {
        public static bool IsPropertyAccessor(this MethodInfo methodInfo)
        {
            // IsSpecialName is required as well as the prefix, so an ordinary method named
            // "get_Value" does not count as an accessor.
            return methodInfo.IsSpecialName && (methodInfo.Name.StartsWith("get_", StringComparison.Ordinal) || methodInfo.Name.StartsWith("set_", StringComparison.Ordinal));
        }

        public static bool IsEventAccessor(this MethodInfo methodInfo)
        {
            return methodInfo.IsSpecialName && (methodInfo.Name.StartsWith("add_", StringComparison.Ordinal) || methodInfo.Name.StartsWith("remove_", StringComparison.Ordinal) || methodInfo.Name.StartsWith("raise_", StringComparison.Ordinal));
        }

        /// <summary>
        /// A null predicate keeps every interface. The query is lazy, so GetInterfaceMap runs only
        /// when the result is enumerated.
        /// </summary>
        public static IEnumerable<InterfaceMapping> GetInterfaceMaps(this Type type, Func<Type, bool> interfacePredicate = null)
        {
            IEnumerable<Type> interfaces = type.GetInterfaces();
            if (interfacePredicate != null)
            {
                interfaces = interfaces.Where(interfacePredicate);
            }
            return interfaces.Select(i => type.GetInterfaceMap(i));
        }

        public static bool ImplementsAnyInterface(this MethodInfo method, IEnumerable<InterfaceMapping> interfaces)
        {
            // Uses == on MethodInfo, so a method counts only when it is the exact target method in
            // some map.
            return interfaces.Any(m => m.TargetMethods.Any(tm => tm == method));
        }

        public static bool ImplementsAnyInterface(this MethodInfo method, Func<Type, bool> interfacePredicate = null)
        {
            return ImplementsAnyInterface(method, method.DeclaringType.GetInterfaceMaps(interfacePredicate));
        }

        public static IEnumerable<InterfaceMapping> GetInterfaceMaps(this MethodInfo method, IEnumerable<InterfaceMapping> interfaces)
        {
            return interfaces.Where(m => m.TargetMethods.Any(tm => tm == method));

        }

        public static IEnumerable<InterfaceMapping> GetInterfaceMaps(this MethodInfo method, Func<Type, bool> interfacePredicate = null)
        {
            return GetInterfaceMaps(method, method.DeclaringType.GetInterfaceMaps(interfacePredicate));
        }

        public static bool IsExternal(this Type type)
        {
            // Uses the culture-sensitive StartsWith overload. An assembly named
            // "PostSharp.Patterns…" is internal, and any name without that prefix is external.
            return !type.Assembly.FullName.StartsWith("PostSharp");
        }

        public static bool ImplementsExternalInterface(this MethodInfo method)
        {
            return ImplementsAnyInterface(method, i => IsExternal(i));
        }

        public static bool IsGenerated(this Type type)
        {
            return type.IsCompilerGenerated() || type.IsDefined(typeof(GeneratedCodeAttribute));
        }

        public static bool IsGenerated(this MemberInfo member)
        {
            // Unlike the Type overload, this also returns true when only the declaring type has
            // GeneratedCodeAttribute.
            return member.IsCompilerGenerated()
                   || member.IsDefined(typeof(GeneratedCodeAttribute))
                   || member.DeclaringType.IsDefined(typeof(GeneratedCodeAttribute));
        }

        /// <summary>
        /// Tests the type itself first, then each base type, stopping before object, which is never
        /// passed to the predicate. For a class C derived from B, it tests C and then B.
        /// </summary>
        public static bool AnyBaseType(this Type type, Func<Type, bool> predicate)
        {
            if (predicate(type))
            {
                return true;
            }
            if (type.BaseType == typeof(object))
            {
                return false;
            }
            return AnyBaseType(type.BaseType, predicate);
        }
    }
}
