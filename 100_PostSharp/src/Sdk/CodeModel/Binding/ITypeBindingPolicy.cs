/*
 * Defines policies that map an assembly-qualified type name to candidate names in a target binding
 * context; each policy carries a priority level.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.CodeModel.Binding
{
    public interface ITypeBindingPolicy
    {
        /// <summary>
        /// Returns an enumerable, so one requested type name can yield several candidate names.
        /// </summary>
        IEnumerable<AssemblyQualifiedTypeName> ResolveType(AssemblyQualifiedTypeName type, BindingContext targetBindingContext);

        TypeBindingPolicyPriority Priority { get; }
    }

    public enum TypeBindingPolicyPriority
    {
        SameAssemblyIdentityInDomain,
        FileIndex,
        SameAssemblyNameInDomain,
        AnyAssemblyInDomain,
        AnyAssemblyRefOfMainModule
    }
}
