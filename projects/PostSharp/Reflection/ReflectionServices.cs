using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Service of the weaver that knows the custom attributes of the assembly being built, multicast ones included.
    /// </summary>
    public interface IAnnotationRepositoryReflectionService : IService
    {
        IEnumerable<CustomAttributeInstance> GetAnnotationsOfType( Type attributeType, bool includeDerivedTypes );

        IEnumerable<CustomAttributeInstance> GetAnnotationsOnTarget( object target, ReflectionSearchOptions options );
    }

    /// <summary>
    /// Service of the weaver that knows the type hierarchy of the assembly being built.
    /// </summary>
    public interface ITypeHierarchyReflectionService : IService
    {
        TypeInheritanceCodeReference[] GetDerivedTypes( Type baseType, ReflectionSearchOptions options );
    }

    /// <summary>
    /// Service of the weaver that knows which methods of the assembly being built use a declaration.
    /// </summary>
    public interface IMethodUsageIndexReflectionService : IService
    {
        MethodUsageCodeReference[] GetMethodsUsingDeclaration( MemberInfo declaration );
    }

    /// <summary>
    /// Service of the weaver that knows which members of the assembly being built have a given type.
    /// </summary>
    public interface IMemberTypeIndexReflectionService : IService
    {
        MemberTypeCodeReference[] GetMembersOfType( Type type, ReflectionSearchOptions options );
    }
}
namespace PostSharp.Reflection.Syntax
{
    /// <summary>
    /// Service of the weaver that gives the syntax trees of method bodies of the assembly being built.
    /// </summary>
    public interface ISyntaxReflectionService : IService
    {
    }
}
