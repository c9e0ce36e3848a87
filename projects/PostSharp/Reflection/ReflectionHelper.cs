using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Helpers on reflection objects, used by woven code, aspects and the weaver.
    /// </summary>
    public static class ReflectionHelper
    {
        internal static IReflectionHelperService GetService()
        {
            IProject project = PostSharpEnvironment.CurrentProject;

            if ( project == null )
                throw new InvalidOperationException( "This method can be called only while the weaver builds a project." );

            return project.GetService<IReflectionHelperService>( true );
        }

        /// <summary>
        /// Gets the semantics of a declaration of the assembly being built (only inside the weaver).
        /// </summary>
        public static SemanticInfo GetSemanticInfo( MemberInfo member )
        {
            return GetService().GetSemanticInfo( member );
        }

        /// <summary>
        /// Gets the kind of state machine that the compiler made of <paramref name="method"/>: from the weaver's code
        /// model while the weaver runs, otherwise from the attribute that the compiler puts on the method.
        /// </summary>
        public static StateMachineKind GetStateMachineKind( this MethodInfo method )
        {
            if ( PostSharpEnvironment.IsPostSharpRunning )
                return GetService().GetStateMachineKind( method );

            foreach ( CustomAttributeData attribute in method.GetCustomAttributesData() )
            {
                switch ( ReflectionApiWrapper.GetAttributeType( attribute ).FullName )
                {
                    case "System.Runtime.CompilerServices.AsyncIteratorStateMachineAttribute":
                        return StateMachineKind.AsyncIterator;

                    case "System.Runtime.CompilerServices.AsyncStateMachineAttribute":
                        return StateMachineKind.Async;

                    case "System.Runtime.CompilerServices.IteratorStateMachineAttribute":
                        return StateMachineKind.Iterator;
                }
            }

            return StateMachineKind.None;
        }

        /// <summary>
        /// Determines whether a property is an automatic property (the compiler wrote its accessors, over a backing
        /// field).
        /// </summary>
        public static bool IsAutomaticProperty( this PropertyInfo property )
        {
            MethodInfo accessor = property.GetGetMethod( true ) ?? property.GetSetMethod( true );

            return accessor != null && accessor.IsDefined( typeof(CompilerGeneratedAttribute), false ) &&
                   property.DeclaringType.GetField( "<" + property.Name + ">k__BackingField",
                                                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) != null;
        }

        /// <summary>
        /// Gets the automatic property whose backing field is <paramref name="field"/>, or <c>null</c> when the field
        /// backs no property.
        /// </summary>
        /// <param name="throwIfNotFound">Whether to throw when the field is named as a backing field but its type has no
        /// such property.</param>
        public static PropertyInfo GetAutomaticProperty( this FieldInfo field, bool throwIfNotFound = false )
        {
            const string suffix = ">k__BackingField";

            if ( !field.Name.StartsWith( "<", StringComparison.Ordinal ) || !field.Name.EndsWith( suffix, StringComparison.Ordinal ) )
                return null;

            string propertyName = field.Name.Substring( 1, field.Name.Length - suffix.Length - 1 );
            PropertyInfo property = field.DeclaringType.GetProperty( propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                                                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly );

            if ( property == null && throwIfNotFound )
                throw new ArgumentException( $"The type {field.DeclaringType} has no property {propertyName} backed by the field {field.Name}." );

            return property;
        }

        /// <summary>
        /// Determines whether an attribute is defined on a field or, when the field backs an automatic property, on the
        /// property.
        /// </summary>
        public static bool IsDefinedOnFieldOrProperty( this FieldInfo field, Type attributeType, bool inherit )
        {
            return field.IsDefined( attributeType, inherit ) || ( field.GetAutomaticProperty()?.IsDefined( attributeType, inherit ) ?? false );
        }

        /// <summary>
        /// Gets the attributes of type <typeparamref name="T"/> of a method or, when it is an accessor, of its property.
        /// </summary>
        public static IList<T> GetCustomAttributesFromMethodOrProperty<T>( this MethodInfo method )
            where T : Attribute
        {
            IList<T> attributes = method.GetCustomAttributes( typeof(T), false ).Cast<T>().ToList();

            if ( attributes.Count == 0 && method.IsSpecialName && method.DeclaringType != null )
            {
                PropertyInfo property = method.DeclaringType
                                              .GetProperties( BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                                                              BindingFlags.DeclaredOnly )
                                              .FirstOrDefault( p => method.Equals( p.GetGetMethod( true ) ) || method.Equals( p.GetSetMethod( true ) ) );

                if ( property != null )
                    attributes = property.GetCustomAttributes( typeof(T), false ).Cast<T>().ToList();
            }

            return attributes;
        }

        /// <summary>
        /// Gets the attributes of type <typeparamref name="T"/> applied to a member (see
        /// <see cref="ReflectionSearch.GetCustomAttributesOnTarget{T}"/>).
        /// </summary>
        public static IList<T> GetCustomAttributesOnTarget<T>( this MemberInfo member, ReflectionSearchOptions options = ReflectionSearchOptions.None )
            where T : Attribute
        {
            return ReflectionSearch.GetCustomAttributesOnTarget<T>( member, options );
        }

        /// <summary>
        /// Gets the location of the property whose accessors are <paramref name="getter"/> and <paramref name="setter"/>
        /// (either may be <c>null</c>) in <paramref name="declaringType"/>.
        /// </summary>
        public static LocationInfo GetLocation( Type declaringType, MethodInfo getter, MethodInfo setter )
        {
            if ( declaringType == null )
                throw new ArgumentNullException( nameof(declaringType) );

            MethodInfo accessor = getter ?? setter ?? throw new ArgumentNullException( nameof(getter) );

            foreach ( PropertyInfo property in declaringType.GetProperties( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                                                             BindingFlags.Static | BindingFlags.DeclaredOnly ) )
            {
                if ( accessor.Equals( property.GetGetMethod( true ) ) || accessor.Equals( property.GetSetMethod( true ) ) )
                    return new LocationInfo( property );
            }

            throw new ArgumentException( $"The type {declaringType} has no property with the accessor {accessor.Name}." );
        }

        /// <summary>
        /// Gets the type that declares a reflection object (a type declares itself; a parameter is declared by the type of
        /// its method; a <see cref="LocationInfo"/> by the type of its underlying object).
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
        /// Gets the outermost type that nests <paramref name="type"/> (the type itself when it is not nested).
        /// </summary>
        public static Type GetNestingType( this Type type )
        {
            while ( type != null && type.DeclaringType != null && !type.IsGenericParameter )
            {
                type = type.DeclaringType;
            }

            return type;
        }

        /// <summary>
        /// Gets the kind of a reflection object as a word (<c>Class</c>, <c>Method</c>, <c>Field</c>...).
        /// </summary>
        public static string GetReflectionObjectKindName( this object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case Type type:
                    if ( type.IsInterface )
                        return "Interface";
                    if ( type.IsEnum )
                        return "Enum";
                    if ( typeof(Delegate).IsAssignableFrom( type ) )
                        return "Delegate";
                    return type.IsValueType ? "Struct" : "Class";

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

                case ParameterInfo parameter:
                    return parameter.Position < 0 ? "Return Value" : "Parameter";

                case LocationInfo location:
                    return GetReflectionObjectKindName( location.UnderlyingReflectionObject );

                case Assembly _:
                    return "Assembly";

                default:
                    return reflectionObject?.GetType().Name;
            }
        }

        /// <summary>
        /// Gets the name of a reflection object qualified by its declaring type.
        /// </summary>
        public static string GetReflectionObjectName( this object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case Type type:
                    return type.FullName ?? type.Name;

                case MemberInfo member:
                    return ( member.DeclaringType?.FullName ?? "" ) + "." + member.Name;

                case ParameterInfo parameter:
                    return GetReflectionObjectName( parameter.Member ) + "/" + ( parameter.Name ?? "return" );

                case LocationInfo location:
                    return GetReflectionObjectName( location.UnderlyingReflectionObject );

                case Assembly assembly:
                    return assembly.GetName().Name;

                default:
                    return reflectionObject?.ToString();
            }
        }

        /// <summary>
        /// Determines whether a type is visible outside its assembly (public, and nested only in public types).
        /// </summary>
        public static bool IsExported( Type type )
        {
            for ( ; type != null; type = type.DeclaringType )
            {
                if ( type.IsNested ? !type.IsNestedPublic : !type.IsPublic )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the assembly being built can reference the internal types of <paramref name="assembly"/>:
        /// it is the same assembly, or <paramref name="assembly"/> makes its internals visible to it.
        /// </summary>
        public static bool CanInternalsBeReferenced( Assembly assembly )
        {
            Assembly targetAssembly = PostSharpEnvironment.CurrentProject?.TargetAssembly;

            if ( targetAssembly == null )
                return false;

            string targetName = targetAssembly.GetName().Name;

            if ( string.Equals( assembly.GetName().Name, targetName, StringComparison.OrdinalIgnoreCase ) )
                return true;

            foreach ( InternalsVisibleToAttribute attribute in assembly.GetCustomAttributes( typeof(InternalsVisibleToAttribute), false ) )
            {
                string friendName = attribute.AssemblyName;
                int comma = friendName.IndexOf( ',' );

                if ( comma >= 0 )
                    friendName = friendName.Substring( 0, comma );

                if ( string.Equals( friendName.Trim(), targetName, StringComparison.OrdinalIgnoreCase ) )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits an assembly-qualified type name into the type name and the assembly name (<c>null</c> when there is
        /// none); commas inside the brackets of generic arguments belong to the type name.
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
    }
}
