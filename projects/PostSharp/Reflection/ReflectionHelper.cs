using System;
using System.Linq;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Helpers over reflection objects (types, members, parameters, locations) that build-time and woven code use.
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Gets the location of a property given by its accessors (the woven code calls it with the accessors it
        /// generated, which still belong to the property).
        /// </summary>
        public static LocationInfo GetLocation( Type declaringType, MethodInfo getter, MethodInfo setter )
        {
            MethodInfo accessor = getter ?? setter;
            if ( accessor == null )
                throw new ArgumentNullException( "getter" );

            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                                                       System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                                                       System.Reflection.BindingFlags.DeclaredOnly;

            foreach ( PropertyInfo property in declaringType.GetProperties( all ) )
            {
                if ( property.GetGetMethod( true ) == accessor || property.GetSetMethod( true ) == accessor )
                    return new LocationInfo( property );
            }

            throw new ArgumentException( string.Format( "The type {0} has no property with the accessor {1}.", declaringType, accessor.Name ) );
        }

        /// <summary>
        /// Gets the type that declares a reflection object (the type itself for a type).
        /// </summary>
        public static Type GetDeclaringType( this object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case Type type:
                    return type;
                case MemberInfo member:
                    return member.DeclaringType;
                case ParameterInfo parameter:
                    return parameter.Member.DeclaringType;
                case LocationInfo location:
                    return location.DeclaringType;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the outermost type that nests a type (the type itself when it is not nested).
        /// </summary>
        public static Type GetNestingType( this Type type )
        {
            while ( type.DeclaringType != null )
                type = type.DeclaringType;

            return type;
        }

        /// <summary>
        /// Gets the kind of a reflection object as a word for messages ("type", "method", "field"…).
        /// </summary>
        public static string GetReflectionObjectKindName( this object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case Type type:
                    return type.IsInterface ? "Interface" : type.IsValueType ? ( type.IsEnum ? "Enum" : "Struct" ) :
                        typeof(Delegate).IsAssignableFrom( type ) ? "Delegate" : "Class";
                case ConstructorInfo _:
                    return "Constructor";
                case MethodInfo _:
                    return "Method";
                case FieldInfo _:
                    return "Field";
                case PropertyInfo _:
                    return "Property";
                case EventInfo _:
                    return "Event";
                case ParameterInfo _:
                    return "Parameter";
                case Assembly _:
                    return "Assembly";
                case LocationInfo location:
                    return location.LocationKind.ToString();
                default:
                    return reflectionObject == null ? "null" : reflectionObject.GetType().Name;
            }
        }

        /// <summary>
        /// Gets the full name of a reflection object for messages.
        /// </summary>
        public static string GetReflectionObjectName( this object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case Type type:
                    return type.FullName;
                case MemberInfo member:
                    return member.DeclaringType == null ? member.Name : member.DeclaringType.FullName + "." + member.Name;
                case ParameterInfo parameter:
                    return GetReflectionObjectName( parameter.Member ) + "(" + parameter.Name + ")";
                case Assembly assembly:
                    return assembly.GetName().Name;
                default:
                    return reflectionObject == null ? "null" : reflectionObject.ToString();
            }
        }

        /// <summary>
        /// Splits an assembly-qualified type name at the comma that ends the type name (commas inside generic
        /// arguments do not count).
        /// </summary>
        public static void ParseAssemblyQualifiedTypeName( string assemblyQualifiedTypeName, out string typeName, out string assemblyName )
        {
            int depth = 0;
            for ( int i = 0; i < assemblyQualifiedTypeName.Length; i++ )
            {
                switch ( assemblyQualifiedTypeName[i] )
                {
                    case '[':
                        depth++;
                        break;
                    case ']':
                        depth--;
                        break;
                    case ',':
                        if ( depth == 0 )
                        {
                            typeName = assemblyQualifiedTypeName.Substring( 0, i ).Trim();
                            assemblyName = assemblyQualifiedTypeName.Substring( i + 1 ).Trim();
                            return;
                        }

                        break;
                }
            }

            typeName = assemblyQualifiedTypeName.Trim();
            assemblyName = null;
        }

        /// <summary>
        /// Gets whether a type is visible outside its assembly (public, and nested only in public types).
        /// </summary>
        public static bool IsExported( Type type )
        {
            return type.IsVisible;
        }

        /// <summary>
        /// Gets whether the internal members of an assembly can be referenced from other assemblies (it declares
        /// friend assemblies).
        /// </summary>
        public static bool CanInternalsBeReferenced( Assembly assembly )
        {
            return assembly.GetCustomAttributes( typeof(System.Runtime.CompilerServices.InternalsVisibleToAttribute), false ).Any();
        }
    }

    /// <summary>
    /// Reflection calls used by the pattern libraries, in one place so that they run the same way on every
    /// platform.
    /// </summary>
    public static class ReflectionApiWrapper
    {
        public static string FullName( Type type )
        {
            return type.FullName;
        }

        public static string FullName( MemberInfo member )
        {
            return member.DeclaringType == null ? member.Name : member.DeclaringType.FullName + "." + member.Name;
        }

        public static Assembly GetAssembly( Type type )
        {
            return type.Assembly;
        }

        public static Type GetBaseType( Type type )
        {
            return type.BaseType;
        }

        public static Type GetAttributeType( CustomAttributeData attribute )
        {
            return attribute.Constructor.DeclaringType;
        }

        /// <summary>
        /// Gets the generic type definition of a generic type, or the type itself.
        /// </summary>
        public static Type GetTypeDefinition( Type type )
        {
            return type.IsGenericType && !type.IsGenericTypeDefinition ? type.GetGenericTypeDefinition() : type;
        }

        public static bool IsEnum( Type type )
        {
            return type.IsEnum;
        }

        public static bool IsGenericType( Type type )
        {
            return type.IsGenericType;
        }

        public static bool IsGenericTypeDefinition( Type type )
        {
            return type.IsGenericTypeDefinition;
        }

        public static bool IsPrimitive( Type type )
        {
            return type.IsPrimitive;
        }

        public static bool IsSealed( Type type )
        {
            return type.IsSealed;
        }

        public static bool IsValueType( Type type )
        {
            return type.IsValueType;
        }

        /// <summary>
        /// Gets whether a method is the getter of a property of its declaring type.
        /// </summary>
        public static bool IsPropertyGetter( MethodBase method )
        {
            return method.IsSpecialName && method.Name.StartsWith( "get_", StringComparison.Ordinal ) &&
                   method.DeclaringType.GetProperties( AllDeclared ).Any( p => p.GetGetMethod( true ) == method );
        }

        public static bool IsPropertySetter( MethodBase method )
        {
            return method.IsSpecialName && method.Name.StartsWith( "set_", StringComparison.Ordinal ) &&
                   method.DeclaringType.GetProperties( AllDeclared ).Any( p => p.GetSetMethod( true ) == method );
        }

        private const System.Reflection.BindingFlags AllDeclared =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
    }

    /// <summary>
    /// Name of an assembly as the weaver's code model and the runtime library see it.
    /// </summary>
    public interface IAssemblyName
    {
        string Name { get; }

        Version Version { get; }

        string Culture { get; }

        byte[] GetPublicKey();

        byte[] GetPublicKeyToken();

        bool IsMscorlib { get; }

        ProcessorArchitecture ProcessorArchitecture { get; }
    }
}
