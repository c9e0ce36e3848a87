/*
 * Two assembly mappers refine the base policy evaluation, one for the reference binding context
 * and one for the runtime context. The reference mapper acts only when the base policy yields
 * null. It then looks for a single project reference with the same short name and public key
 * token, and takes it only if the target platform accepts it. The runtime mapper first asks the
 * system assembly cache for a binding redirect on strongly named, versioned assemblies, and
 * otherwise defers to the base policy.
 */
#region Using directives

using System.Linq;
using PostSharp.Platform;
using PostSharp.Reflection;

#endregion

namespace PostSharp.Sdk.CodeModel.Binding;

internal class ReferenceAssemblyMapper : AssemblyMapper
{
    public ReferenceAssemblyMapper( BindingContextImpl bindingContext, BindingContextConfiguration configuration ) : base(
        bindingContext, configuration )
    {
    }

    protected override IAssemblyName EvaluatePolicyCore(IAssemblyName assemblyName)
    {
        var policyAssemblyName = base.EvaluatePolicyCore(assemblyName);

        if (policyAssemblyName == null)
        {
            // Candidates must share the requested short name and have byte-equal public key
            // tokens.
            var projectReferences =  this.Configuration.ProjectReferences.GetByShortName( assemblyName.Name ).Where( r=> CompareExtensions.CompareBytes( assemblyName.GetPublicKeyToken(), r.ReferenceAssemblyName.GetPublicKeyToken() ) ).ToList();

            // No match or several matches leave the result null, so only an unambiguous reference
            // is used.
            if ( projectReferences.Count == 1 )
            {
                var resolvedAssemblyReference = projectReferences[0].ReferenceAssemblyName;
                if (
                    this.BindingContextImpl.TargetPlatform.IsAssemblyCompatible(
                        resolvedAssemblyReference, out _))
                {
                    policyAssemblyName = resolvedAssemblyReference;
                }
            }
        }

        return policyAssemblyName;

    }
}

internal class RuntimeAssemblyMapper : AssemblyMapper
{
    public RuntimeAssemblyMapper( BindingContextImpl bindingContextImpl,
                                    BindingContextConfiguration configuration ) : base( bindingContextImpl, configuration )
    {
    }

    protected override IAssemblyName EvaluatePolicyCore( IAssemblyName assemblyName )
    {
        if (assemblyName.Version != null && assemblyName.IsStronglyNamed)
        {
            // Evaluate the system assembly map
            var policyApplied = SystemServiceLocator.GetService<IAssemblyCacheService>(true).EvaluateBindingPolicy( assemblyName );
            // A different returned name means a system redirect applied; the redirected name goes
            // through ResolveAssembly instead of the base policy.
            if (policyApplied != assemblyName)
            {
                CoreTrace.AssemblyRedirectionPolicies?.WriteLine( "System policy found: redirected to: {0}.", policyApplied );
                return ResolveAssembly( policyApplied );
            }
        }

        return base.EvaluatePolicyCore( assemblyName );
    }
}
