/*
 * Offers at most one candidate assembly for a type. It re-binds the type's assembly name to the
 * domain's binding context and asks the domain for that assembly without throwing. If the domain
 * returns null, the sequence is empty. If it returns an assembly, that assembly is the only
 * element.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.CodeModel.Binding
{
  internal sealed class SameAssemblyIdentityInDomainTypeBindingPolicy : CurrentDomainTypeBindingPolicy
  {
    private readonly Domain domain;

    public SameAssemblyIdentityInDomainTypeBindingPolicy( Domain domain )
    {
      this.domain = domain;
    }

    protected override IEnumerable<AssemblyEnvelope> GetCandidateAssemblies( AssemblyQualifiedTypeName type )
    {
      var assemblyName = type.AssemblyName.SetBindingContext( this.domain.BindingContext );

      AssemblyEnvelope assembly = 
        this.domain.GetAssembly( assemblyName, BindingOptions.DontThrowException, LoadAssemblyOptions.None );

      if (assembly != null)
        yield return assembly;
    }

    public override TypeBindingPolicyPriority Priority { get { return TypeBindingPolicyPriority.SameAssemblyIdentityInDomain; } }
  }
}
