/*
 * Locates assemblies for the runtime binding context. FindAssemblyCore maps the requested name,
 * then tries, in order: assemblies already loaded in the current AppDomain, the GAC, binding
 * policies, project references, additional references and runtime references. If all of these
 * miss, a facade builder is present and the request is architecture-neutral, it builds a facade
 * from the best partially matching reference. FindAssemblyInAppDomain separately returns an
 * already loaded Assembly with a matching identity. Each located assembly is reported to an
 * optional location service.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Xml.XPath;
using JetBrains.Annotations;
using PostSharp.Extensibility;
using PostSharp.Metadata;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Settings;
using PostSharp.Sdk.CodeModel.Error;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.CrossPlatform;

#endregion

namespace PostSharp.Sdk.CodeModel.Binding;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class RuntimeAssemblyLocator : AssemblyLocator
{
    /// <summary>
    /// Taken from the configuration in the constructor; this is the last reference set probed, and
    /// it is matched against a retargetable form of the request.
    /// </summary>
    internal ProjectReferences RuntimeReferences { get; }

    /// <summary>
    /// May be null; then canUseFacade is false and no facade fallback is attempted.
    /// </summary>
    private readonly FacadeAssemblyBuilder facadeAssemblyBuilder;

    internal RuntimeAssemblyLocator(
        AssemblyMapper assemblyMapper,
        RuntimeBindingContextConfiguration configuration,
        FacadeAssemblyBuilder facadeAssemblyBuilder)
        : base(assemblyMapper, configuration, BindingContext.RunTime)
    {
        this.facadeAssemblyBuilder = facadeAssemblyBuilder;
        this.RuntimeReferences = configuration.RuntimeReferences;
    }

    private protected override IAssemblyIdentity GetAssemblyName(ProjectReference reference)
    {
        // Runtime probing matches each reference's RuntimeAssemblyName rather than its
        // reference-assembly name.
        return reference.RuntimeAssemblyName;
    }

    protected override void OnAssemblyLocated(IAssemblyIdentity assembly)
    {
        // This service may be null, in which case the null-conditional call records nothing.
        var assemblyLocationService = SystemServiceLocator.GetService<IAssemblyLocationService>( false );

        assemblyLocationService?.SetAssemblyLocation( assembly.Guid, assembly.Path);
    }

    private bool ProbeCurrentAppDomain( IAssemblyName requestedAssemblyName,
                                               out IAssemblyIdentity locatedAssemblyName )
    {
        using var activity = CoreBenchmark.AssemblyBinder?.Measure( "RuntimeAssemblyLocator.ProbeCurrentAppDomain", this.BindingContext.ToString() );

        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // Unlike the location service above, this one is requested with true and used without a
        // null check.
        var assemblyLocationService = SystemServiceLocator.GetService<IAssemblyFileLoadingService>(true);

        foreach ( var assembly in assemblies )
        {
            var location = assemblyLocationService.GetAssemblyLocation( assembly );

            // GAC assemblies are skipped because FindAssemblyCore probes the GAC separately.
            // Assemblies with no file location are skipped because the identity built below needs
            // a path.
            if ( !assembly.GlobalAssemblyCache &&
                  !string.IsNullOrEmpty( location ) )
            {
                var assemblyName = assembly.GetName();

                // A case-insensitive simple-name match only makes an assembly a candidate;
                // EvaluateAssemblyMatch below decides the real match.
                if ( string.Equals( assemblyName.Name, requestedAssemblyName.Name,
                                    StringComparison.OrdinalIgnoreCase ) )
                {
                    AssemblyLoadHelper.WriteLine("Probing file '{0}' because it is loaded in the AppDomain.", new object[] { location });

                    FrameworkName? targetFramework = null;

                    var targetFrameworkAttribute =
                        (TargetFrameworkAttribute?)assembly.GetCustomAttributes(typeof(TargetFrameworkAttribute))
                            .SingleOrDefault();

                    if ( targetFrameworkAttribute != null )
                    {
                        targetFramework = new FrameworkName(targetFrameworkAttribute.FrameworkName);
                    }

                    var assemblyNameWrapper =
                        AssemblyNameWrapper.GetWrapper( assemblyName, BindingContext.RunTime, false );

                    // An assembly counts as a reference assembly when its architecture is
                    // NoPlatform or it carries ReferenceAssemblyAttribute.
                    var isReferenceAssembly = assemblyNameWrapper.ProcessorArchitecture ==
                                              AssemblyProcessorArchitecture.NoPlatform
                                              || assembly.GetCustomAttributes<ReferenceAssemblyAttribute>().Any();

                    // The out parameter is written before matching. After a mismatch the loop
                    // moves on, and the parameter is reset to null after the loop if nothing
                    // matched.
                    locatedAssemblyName = assemblyNameWrapper.ToAssemblyIdentity(
                        location,
                        assembly.ManifestModule.ModuleVersionId,
                        targetFramework,
                        isReferenceAssembly: isReferenceAssembly );

                    var matchKind = EvaluateAssemblyMatch(
                        requestedAssemblyName,
                        locatedAssemblyName );

                    // The first loaded assembly that matches wins; mismatches are only logged.
                    if ( matchKind == AssemblyMatchResult.Success )
                    {
                        return true;
                    }
                    else
                    {
                        AssemblyLoadHelper.WriteLine("Assembly '{0}' does not match the reference [{1}].", assembly, matchKind);
                    }
                }
            }
        }

        locatedAssemblyName = null;
        return false;
    }

    protected override bool FindAssemblyCore(IAssemblyName assemblyName,
                                             out IAssemblyIdentity locatedAssemblyName)
    {
        // The mapped name drives the AppDomain, GAC and policy probes, while the three
        // reference-set probes below use the original requested name.
        var mappedAssemblyName = assemblyName;

        // Evaluate assembly map.
        mappedAssemblyName = this.AssemblyMapper.ResolveAssembly(mappedAssemblyName);

        // Probe the current AppDomain.
        if ( this.ProbeCurrentAppDomain( mappedAssemblyName, out locatedAssemblyName ) )
        {
            return true;
        }

        // Probe the GAC.
        if ( ProbeGac( mappedAssemblyName, out locatedAssemblyName, out var assemblyMatchResult ) )
        {
            return true;
        }


        // Search in the assembly refs.
        // We don't verify the referenced assembly because the project could have been compiled under .NET 3.5 so
        // referring to a assembly of an unregistered version.

        var canUseFacade = this.facadeAssemblyBuilder != null &&
                           (   assemblyName.ProcessorArchitecture == AssemblyProcessorArchitecture.MSIL
                               || assemblyName.ProcessorArchitecture == AssemblyProcessorArchitecture.None
                               || assemblyName.ProcessorArchitecture == AssemblyProcessorArchitecture.NoPlatform );

        // The list stays null unless a facade is possible, which requires a builder and an MSIL,
        // None or NoPlatform request. Otherwise the reference probes collect their partial matches
        // into it for the facade step.
        List<ProjectReference> partialMatchingReferences = null;
        if ( canUseFacade )
        {
            partialMatchingReferences = new List<ProjectReference>();
        }

        // Search in policies.
        if ( this.ProbePolicies( mappedAssemblyName, out locatedAssemblyName ) )
        {
            return true;
        }

        // Search in project references. 
        if (ProbeProjectReferences(this.ProjectReferences, assemblyName,
                                  out locatedAssemblyName, partialMatchingReferences))
        {
            AssemblyLoadHelper.WriteLine( "Location found in {0}: '{1}'.",
                                   new object[] { this.ProjectReferences.Source, locatedAssemblyName } );
            return true;
        }

        // Search in additional references.
        if (ProbeProjectReferences(this.AdditionalReferences, assemblyName,
                                   out locatedAssemblyName, partialMatchingReferences))
        {
            AssemblyLoadHelper.WriteLine( "Location found in {0}: '{1}'.",
                                   new object[] { this.AdditionalReferences.Source, locatedAssemblyName } );
            return true;
        }

        // Search in runtime references.
        if (ProbeProjectReferences(this.RuntimeReferences, assemblyName.SetRetargetable(true),
                                   out locatedAssemblyName, partialMatchingReferences))
        {
            AssemblyLoadHelper.WriteLine( "Location found in {0}: '{1}'.",
                                   new object[] { this.RuntimeReferences.Source, locatedAssemblyName } );
            return true;
        }


        // Generate a facade assembly if needed.
        if ( canUseFacade && partialMatchingReferences.Count > 0 )
        {
            ProjectReference bestReference;
            // With exactly one partial match it is used directly. With several, the candidates are
            // filtered to those whose reference name matches the request ignoring processor
            // architecture and de-duplicated with GuidProjectReferenceEqualityComparer. The target
            // platform then chooses among them.
            if ( partialMatchingReferences.Count == 1 )
            {
                bestReference = partialMatchingReferences[0];
            }
            else
            {
                // If there are several possible references that match the name except the version,
                // try to select the best one by version.
                var possibleReferences = new HashSet<ProjectReference>( 
                    partialMatchingReferences.Where(
                            r =>
                                r.ReferenceAssemblyName.DefinitionMatchesReferenceResolved(assemblyName, BindingOptions.IgnoreProcessorArchitecture)),
                    GuidProjectReferenceEqualityComparer.Instance);
                bestReference = this.TargetPlatform.GetBestCompatibleAssembly(possibleReferences, m => m.ReferenceAssemblyName);
            }

            // A null best reference, or a facade build that returns null, falls through to
            // failure.
            if ( bestReference != null )
            {
                var identity = this.facadeAssemblyBuilder.Build( bestReference );

                if ( identity != null)
                {
                    // The built facade's identity is read back as a runtime-context binding
                    // identity and becomes the located assembly.
                    locatedAssemblyName = AssemblyIdentityReader.GetAssemblyBindingIdentity( identity, BindingContext.RunTime, null);
                    return true;
                }
            }
        }

        return false;
    }

    [Obfuscation(Exclude = true)]
    public Assembly FindAssemblyInAppDomain( IAssemblyName requestedAssemblyName )
    {
        // Unlike ProbeCurrentAppDomain, this scan returns the loaded Assembly itself. It does not
        // skip GAC or location-less assemblies, and it matches the name wrapper directly without
        // building a full identity.
        using var activity = CoreBenchmark.AssemblyBinder?.Measure( "RuntimeAssemblyLocator.FindAssemblyInAppDomain",
                                                                     this.BindingContext.ToString() );

        var assemblies = AppDomain.CurrentDomain.GetAssemblies();

        foreach ( var assembly in assemblies )
        {
            var assemblyName = assembly.GetName();
            var wrapper =
                AssemblyNameWrapper.GetWrapper( assemblyName, BindingContext.RunTime, false );
            var match = EvaluateAssemblyMatch( requestedAssemblyName, wrapper );
            if ( match == AssemblyMatchResult.Success )
            {
                AssemblyLoadHelper.WriteLine("An assembly with the same identity was already found in the application domain and has compatible version.");
                return assembly;
            }
            else if ( StringComparer.InvariantCultureIgnoreCase.Compare(requestedAssemblyName.Name, wrapper.Name) == 0)
            {
                // A same-name mismatch is only logged and the scan continues, so a later assembly
                // with a matching identity can still be returned.
                AssemblyLoadHelper.WriteLine("An assembly with the same name '{0}' is loaded in the application domain, but it's identity doesn't match.", wrapper);
            }
        }

        AssemblyLoadHelper.WriteLine("Assembly '{0}' is not yet loaded in the AppDomain.", requestedAssemblyName);
        // Null means no loaded assembly matched; callers must handle it.
        return null;
    }
}
