using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Options of <see cref="ReflectionSearch"/>.
    /// </summary>
    [Flags]
    public enum ReflectionSearchOptions
    {
        None = 0,
        IncludeTypeElement = 1,
        Inherited = IncludeTypeElement,
        IncludeDerivedTypes = 2,
        SkipDeclaringType = 4,
        FlattenHierarchy = 8
    }

    /// <summary>
    /// A custom attribute (or aspect) and the element it applies to, as the weaver's annotation repository knows it
    /// (including the attributes multicast and provided at build time).
    /// </summary>
    public sealed class CustomAttributeInstance
    {
        public CustomAttributeInstance( Attribute attribute, object target )
        {
            this.Attribute = attribute;
            this.Target = target;
        }

        public Attribute Attribute { get; private set; }

        public object Target { get; private set; }
    }

    /// <summary>
    /// A reference from a declaration (the referencing one) to another (the referenced one).
    /// </summary>
    public interface ICodeReference
    {
        object ReferencingDeclaration { get; }

        object ReferencedDeclaration { get; }
    }

    /// <summary>
    /// A type derives from (or implements) another.
    /// </summary>
    public sealed class TypeInheritanceCodeReference : ICodeReference
    {
        public TypeInheritanceCodeReference( Type baseType, Type derivedType )
        {
            this.BaseType = baseType;
            this.DerivedType = derivedType;
        }

        public Type BaseType { get; private set; }

        public Type DerivedType { get; private set; }

        object ICodeReference.ReferencingDeclaration
        {
            get { return this.DerivedType; }
        }

        object ICodeReference.ReferencedDeclaration
        {
            get { return this.BaseType; }
        }
    }

    /// <summary>
    /// A member (field, property, parameter, method return value) is typed by a type.
    /// </summary>
    public sealed class MemberTypeCodeReference : ICodeReference
    {
        public MemberTypeCodeReference( Type memberType, object member )
        {
            this.MemberType = memberType;
            this.Member = member;
        }

        public Type MemberType { get; private set; }

        public object Member { get; private set; }

        object ICodeReference.ReferencingDeclaration
        {
            get { return this.Member; }
        }

        object ICodeReference.ReferencedDeclaration
        {
            get { return this.MemberType; }
        }
    }

    /// <summary>
    /// A method uses (calls, reads, writes) a declaration.
    /// </summary>
    public sealed class MethodUsageCodeReference : ICodeReference
    {
        public MethodUsageCodeReference( MethodBase usingMethod, object usedDeclaration )
        {
            this.UsingMethod = usingMethod;
            this.UsedDeclaration = usedDeclaration;
        }

        public MethodBase UsingMethod { get; private set; }

        public object UsedDeclaration { get; private set; }

        object ICodeReference.ReferencingDeclaration
        {
            get { return this.UsingMethod; }
        }

        object ICodeReference.ReferencedDeclaration
        {
            get { return this.UsedDeclaration; }
        }
    }

    // Services that the weaver's project exposes to build-time code; ReflectionSearch is their front.

    public interface IAnnotationRepositoryReflectionService : IService
    {
        CustomAttributeInstance[] GetAnnotationsOfType( Type attributeType, ReflectionSearchOptions options );

        CustomAttributeInstance[] GetAnnotationsOnTarget( object target, ReflectionSearchOptions options );
    }

    public interface ITypeHierarchyReflectionService : IService
    {
        TypeInheritanceCodeReference[] GetDerivedTypes( Type baseType, ReflectionSearchOptions options );
    }

    public interface IMemberTypeIndexReflectionService : IService
    {
        MemberTypeCodeReference[] GetMembersOfType( Type type, ReflectionSearchOptions options );
    }

    public interface IMethodUsageIndexReflectionService : IService
    {
        MethodUsageCodeReference[] GetMethodsUsingDeclaration( object declaration );
    }

    /// <summary>
    /// Searches, at build time, the custom attributes and code references of the assembly that the weaver
    /// processes (through the services of <see cref="PostSharpEnvironment.CurrentProject"/>).
    /// </summary>
    public static class ReflectionSearch
    {
        public static CustomAttributeInstance[] GetCustomAttributesOfType( Type attributeType )
        {
            return GetCustomAttributesOfType( attributeType, ReflectionSearchOptions.None );
        }

        public static CustomAttributeInstance[] GetCustomAttributesOfType( Type attributeType, ReflectionSearchOptions options )
        {
            return ServiceProvider.GetAnnotationRepositoryService().GetAnnotationsOfType( attributeType, options );
        }

        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOnTarget( this object target )
        {
            return GetCustomAttributesOnTarget( target, ReflectionSearchOptions.None );
        }

        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOnTarget( this object target, ReflectionSearchOptions options )
        {
            return ServiceProvider.GetAnnotationRepositoryService().GetAnnotationsOnTarget( target, options );
        }

        /// <summary>
        /// Gets the custom attributes of a type (derived attribute types included) that apply to an element.
        /// </summary>
        public static IList<T> GetCustomAttributesOnTarget<T>( this object target, ReflectionSearchOptions options )
            where T : Attribute
        {
            return GetCustomAttributesOnTarget( target, options ).Select( a => a.Attribute ).OfType<T>().ToList();
        }

        /// <summary>
        /// Gets whether a custom attribute of a type (or of a derived type, when <paramref name="inherit"/> is set)
        /// applies to an element.
        /// </summary>
        public static bool HasCustomAttribute( object target, Type attributeType, bool inherit )
        {
            return GetCustomAttributesOnTarget( target, inherit ? ReflectionSearchOptions.IncludeDerivedTypes : ReflectionSearchOptions.None )
                .Any( a => inherit ? attributeType.IsInstanceOfType( a.Attribute ) : a.Attribute.GetType() == attributeType );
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
    }
}
