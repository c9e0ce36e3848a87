/*
 * Locates assemblies for the reference binding context. FindAssemblyCore first maps the requested
 * name through the assembly mapper. It then probes the project references, then the additional
 * references, then the binding policies, and stops at the first hit. All three probes use the
 * mapped name. References are compared through their reference-assembly name, which
 * GetAssemblyName supplies to the base probing logic.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Utilities;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Platform;

namespace PostSharp.Sdk.CodeModel.Binding;

internal class ReferenceAssemblyLocator : AssemblyLocator
{
    private readonly PlatformInfo targetPlatform;

    public ReferenceAssemblyLocator(
        AssemblyMapper assemblyMapper,
        BindingContextConfiguration configuration,
        PlatformInfo targetPlatform)
        : base(assemblyMapper, configuration, BindingContext.Reference)
    {
        this.targetPlatform = targetPlatform;
    }

    protected override bool FindAssemblyCore(IAssemblyName assemblyName,
                                             out IAssemblyIdentity locatedAssemblyName)
    {
        var mappedAssemblyName = assemblyName;

        // Evaluate assembly map.
        mappedAssemblyName = this.AssemblyMapper.ResolveAssembly(mappedAssemblyName);

        // The post-policy identity is logged only when mapping returned a different object, which
        // keeps the log quiet when nothing was redirected.
        if ( mappedAssemblyName != assemblyName )
        {
            AssemblyLoadHelper.WriteLine("Post-policy assembly binding identity is: {0}.",
                                         new object[] { mappedAssemblyName.GetBindingIdentity() });
        }

        // Search in the assembly refs.
        if ( ProbeProjectReferences( this.ProjectReferences, mappedAssemblyName,
                                                  out locatedAssemblyName, null ) )
        {
            AssemblyLoadHelper.WriteLine( "Location found in {0}: '{1}'.",
                                   new object[] { this.ProjectReferences.Source, locatedAssemblyName } );
            return true;
        }

        // Additional references are consulted only after the project references miss, so a project
        // reference is returned when both sets contain a match.
        if ( ProbeProjectReferences( this.AdditionalReferences, mappedAssemblyName,
                                                  out locatedAssemblyName, null ) )
        {
            AssemblyLoadHelper.WriteLine("Location found in {0}: '{1}'.",
                                   new object[] {this.AdditionalReferences.Source, locatedAssemblyName});
            return true;
        }

        // Search in binding policies.
        if ( ProbePolicies( mappedAssemblyName, out locatedAssemblyName ) )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reference-context probing matches against each reference's ReferenceAssemblyName, while the
    /// runtime locator uses RuntimeAssemblyName.
    /// </summary>
    private protected override IAssemblyIdentity GetAssemblyName(ProjectReference reference)
    {
        return reference.ReferenceAssemblyName;
    }
}
