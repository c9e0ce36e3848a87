using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Patterns.Collections;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    public static class ReflectionExtensions2
    {
        /// <summary>
        /// Determines whether the method is a getter or setter of a C#/VB property. 
        /// </summary>
        /// <returns>
        /// <c>true</c> if <paramref name="methodInfo"/> is a getter or setter of a property, otherwise <c>false</c>.
        /// </returns>
        public static bool IsPropertyAccessor( this MethodInfo methodInfo )
            => methodInfo.IsSpecialName &&
               (methodInfo.Name.StartsWith( "get_", StringComparison.Ordinal ) ||
                methodInfo.Name.StartsWith( "set_", StringComparison.Ordinal ));

        /// <summary>
        /// Determines whether the method is an add/remove/raise method of a C#/VB event. 
        /// </summary>
        /// <returns>
        /// <c>true</c> if <paramref name="methodInfo"/> is an add/remove/raise method of an event, otherwise <c>false</c>.
        /// </returns>
        public static bool IsEventAccessor( this MethodInfo methodInfo )
            => methodInfo.IsSpecialName &&
               (methodInfo.Name.StartsWith( "add_", StringComparison.Ordinal ) ||
                methodInfo.Name.StartsWith( "remove_", StringComparison.Ordinal ) ||
                methodInfo.Name.StartsWith( "raise_", StringComparison.Ordinal ));

        #region GetInterfaceMaps

        /// <summary>
        /// Gets the interface mappings of a type, optionally restricted to the interfaces matching a predicate.
        /// </summary>
        public static IEnumerable<InterfaceMapping> GetInterfaceMaps( this Type type,
                                                                      Func<Type, bool>? interfacePredicate = null )
        {
            IEnumerable<Type> interfaces = type.GetInterfaces();

            if ( interfacePredicate != null )
            {
                interfaces = interfaces.Where( interfacePredicate );
            }

            return interfaces.Select( i => type!.GetInterfaceMap( i ) );
        }

        public static bool ImplementsAnyInterface( this MethodInfo method,
                                                   IEnumerable<InterfaceMapping> interfaces )
            => interfaces.Any( m => m.TargetMethods.Any( tm => tm == method ) );
        

        /// <summary>
        /// Determines whether a given method is an interface method override.
        /// </summary>
        public static bool ImplementsAnyInterface( this MethodInfo method,
                                                   Func<Type, bool>? interfacePredicate = null )
            => ImplementsAnyInterface( method, method.DeclaringType!.GetInterfaceMaps( interfacePredicate ) );

        public static IEnumerable<InterfaceMapping> GetInterfaceMaps( this MethodInfo method,
                                                                      IEnumerable<InterfaceMapping> interfaces )
            => interfaces.Where( m => m.TargetMethods.Any( tm => tm == method ) );

        public static IEnumerable<InterfaceMapping> GetInterfaceMaps( this MethodInfo method,
                                                                      Func<Type, bool>? interfacePredicate = null )
            => method.GetInterfaceMaps( method.DeclaringType!.GetInterfaceMaps( interfacePredicate ) );

        #endregion

        #region IsExternal, ImplementsExternalInterface

        public static bool IsExternal( this Type type )
            => !type.Assembly.FullName!.StartsWith( "PostSharp" );

        public static bool ImplementsExternalInterface( this MethodInfo method )
            => method.ImplementsAnyInterface( i => i.IsExternal() );

        #endregion

        #region IsGenerated

        public static bool IsGenerated( this Type type )
            => type.IsCompilerGenerated() || type.IsDefined( typeof(GeneratedCodeAttribute) );

        public static bool IsGenerated( this MemberInfo member )
            => member.IsCompilerGenerated() || member.IsDefined( typeof(GeneratedCodeAttribute) ) ||
               member.DeclaringType!.IsDefined( typeof(GeneratedCodeAttribute) );

        #endregion

        #region AnyBaseType

        public static bool AnyBaseType( this Type type, Func<Type, bool> predicate )
        {
            if ( predicate( type) )
            {
                return true;
            }
            
            if ( type.BaseType == typeof(object) )
            {
                return false;
            }
            
            return AnyBaseType( type.BaseType!, predicate );
        }

        #endregion
    }
}
