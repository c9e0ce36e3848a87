using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Searches the assembly being built for custom attributes, derived types and uses of declarations. Inside the
    /// weaver the searches go to its services, which know multicast attributes and method bodies; outside it, the
    /// custom-attribute searches read the attributes through reflection.
    /// </summary>
    public static class ReflectionSearch
    {
        /// <summary>
        /// Gets the custom attributes of type <paramref name="attributeType"/> (or derived types) in the assembly being
        /// built.
        /// </summary>
        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOfType( Type attributeType )
        {
            return ServiceProvider.GetAnnotationRepositoryService().GetAnnotationsOfType( attributeType, true );
        }

        /// <summary>
        /// Gets the custom attributes applied to <paramref name="target"/>.
        /// </summary>
        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOnTarget( object target )
        {
            return GetCustomAttributesOnTarget( target, ReflectionSearchOptions.None );
        }

        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOnTarget( object target, ReflectionSearchOptions options )
        {
            if ( PostSharpEnvironment.IsPostSharpRunning )
                return ServiceProvider.GetAnnotationRepositoryService().GetAnnotationsOnTarget( target, options );

            bool inherit = ( options & ( ReflectionSearchOptions.Inherited | ReflectionSearchOptions.FlattenHierarchy ) ) != 0;

            return GetReflectionProvider( target )
                   .GetCustomAttributes( inherit )
                   .OfType<Attribute>()
                   .Select( a => new CustomAttributeInstance( target, a, null ) )
                   .ToList();
        }

        /// <summary>
        /// Gets the custom attributes of type <typeparamref name="T"/> applied to <paramref name="target"/>.
        /// </summary>
        public static IList<T> GetCustomAttributesOnTarget<T>( object target, ReflectionSearchOptions options )
            where T : Attribute
        {
            return GetCustomAttributesOnTarget( target, options ).Select( a => a.Attribute ).OfType<T>().ToList();
        }

        /// <summary>
        /// Determines whether an attribute of type <paramref name="attributeType"/> (or a derived type) is applied to
        /// <paramref name="target"/>.
        /// </summary>
        public static bool HasCustomAttribute( object target, Type attributeType, bool inherit )
        {
            return GetCustomAttributesOnTarget( target, inherit ? ReflectionSearchOptions.Inherited : ReflectionSearchOptions.None )
                .Any( a => a.Attribute != null ? attributeType.IsInstanceOfType( a.Attribute )
                                               : a.Construction?.Type != null && attributeType.IsAssignableFrom( a.Construction.Type ) );
        }

        public static TypeInheritanceCodeReference[] GetDerivedTypes( Type baseType, ReflectionSearchOptions options )
        {
            return ServiceProvider.GetTypeHierarchyService().GetDerivedTypes( baseType, options );
        }

        public static MemberTypeCodeReference[] GetMembersOfType( Type type, ReflectionSearchOptions options )
        {
            return ServiceProvider.GetMemberTypeIndexService().GetMembersOfType( type, options );
        }

        public static MethodUsageCodeReference[] GetMethodsUsingDeclaration( MemberInfo declaration )
        {
            return ServiceProvider.GetIndexUsageService().GetMethodsUsingDeclaration( declaration );
        }

        private static ICustomAttributeProvider GetReflectionProvider( object target )
        {
            switch ( target )
            {
                case LocationInfo location:
                    return (ICustomAttributeProvider) location.UnderlyingReflectionObject;

                case ICustomAttributeProvider provider:
                    return provider;

                default:
                    throw new ArgumentException( "The target must be a reflection object or a LocationInfo.", nameof(target) );
            }
        }
    }
}
