/*
 * Describes a .NET Core platform. It finds reference assemblies in the targeting packs resolved
 * from the project's framework references, and runtime assemblies in the directory of the running
 * runtime plus any other shared frameworks that are referenced. It also builds hashed identifiers
 * that separate the type index directories for each binding context. Initialize fills every cached
 * field once and is guarded by a flag. Most query methods call it first, but
 * ResolveRuntimeAssembly does not, so an earlier initializing call is required before it.
 */
using PostSharp;
using PostSharp.Compiler.Diagnostics;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.Binding.Net;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Platforms.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using NuGet.Versioning;
using PostSharp.Compiler.Diagnostics.Targets.BuildTimeLogging;
using PostSharp.Extensibility;

internal class NetCoreFrameworkPlatform : FrameworkPlatformBase
{
    /// <summary>
    /// Framework identifier and version only, with any profile dropped, such as
    /// ".NETCoreApp,Version=v3.1"; it is the root of every platform directory.
    /// </summary>
    private string typeIndexBase;
    private bool initialized;
    /// <summary>
    /// Hash of "PackageName,PackageVersion" entries joined by ';' in reference order, or the hash
    /// of an empty string when Microsoft.NETCore.App is not referenced.
    /// </summary>
    private string targetingPacksId;
    /// <summary>
    /// Hash of "Id,Version" entries of all runtime frameworks, sorted so that reference order does
    /// not change it.
    /// </summary>
    private string runtimeFrameworksId;
    /// <summary>
    /// Stays null when the project does not reference Microsoft.NETCore.App, which is why callers
    /// read it through ?.Count.
    /// </summary>
    private IReadOnlyCollection<TargetingPackInfo> targetingPacks;
    /// <summary>
    /// The runtime the current process runs on; it is always the first entry of runtimeFrameworks
    /// and acts as the fallback when resolving runtime assemblies.
    /// </summary>
    private RuntimeFrameworkInfo defaultRuntimeFramework;
    private IReadOnlyCollection<RuntimeFrameworkInfo> runtimeFrameworks;

    public override string ReferencePackageName => "Microsoft.NETCore.App";

    public NetCoreFrameworkPlatform( PlatformInfoFactory factory, FrameworkName frameworkName )
        : base( factory, frameworkName )
    {
    }


    protected NetCoreFrameworkPlatform( PlatformInfoFactory factory, FrameworkName frameworkName, FrameworkName platform )
        : base( factory, frameworkName, platform )
    {
    }

    public override void Initialize( IPlatformContext context )
    {
        if ( this.initialized )
        {
            return;
        }

        // Throws before the flag is set, so a later call with a ready context can still
        // initialize.
        if ( context.KnownFrameworkReferences == null )
        {
            throw new InvalidOperationException( $"Cannot search for .NET Core 3.0 based framework before the platform context is initialized." );
        }

        this.initialized = true;

        this.InitializeTargetingPacks( context );

        this.InitializeRuntimeStores( context );
    }

    protected virtual void InitializeTargetingPacks( IPlatformContext context )
    {
        using var activity = EarlyTrace.AssemblyBinder?.Activity( $"Initializing targeting packs for platform {this}." );

        // Without the base framework reference no packs are collected, and HasReferenceAssemblies
        // then returns false.
        if ( !context.FrameworkReferences.Any( r => r.Id == "Microsoft.NETCore.App" ) )
        {
            this.targetingPacksId = HashHelper.GetStringHash( string.Empty );
            this.typeIndexBase = new FrameworkName( FrameworkName.Identifier, FrameworkName.Version ).ToString();
            return;
        }

        var isFirst = true;
        var stringBuilder = new StringBuilder();

        var generatedTargetingPacks = new List<TargetingPackInfo>();

        // Create TypeIndex directory name based on targeting packs.
        foreach ( var frameworkReference in context.FrameworkReferences )
        {
            // References with no known framework reference entry are skipped and add nothing to
            // the hash.
            var knownFrameworkReference = context.GetKnownFrameworkReference( frameworkReference, this.GetKnownFrameworkReferenceId() );

            if ( knownFrameworkReference != null )
            {
                var targetingPack = context.GetTargetingPack( knownFrameworkReference );
                generatedTargetingPacks.Add( targetingPack );
                EarlyTrace.AssemblyBinder?.WriteLine( $"Targeting pack: Id={targetingPack.Id}, PackageName={targetingPack.PackageName}, Version={targetingPack.PackageVersion}, TargetFramework={targetingPack.TargetFramework}." );

                // The separator goes only between entries, e.g. packs A 3.1.0 and B 3.1.0 give
                // "A,3.1.0;B,3.1.0".
                if ( !isFirst )
                {
                    stringBuilder.Append( ';' );
                }
                else
                {
                    isFirst = false;
                }

                stringBuilder.Append( $"{targetingPack.PackageName},{targetingPack.PackageVersion}" );
            }
        }

        this.targetingPacksId = HashHelper.GetStringHash( stringBuilder.ToString() );
        this.typeIndexBase = new FrameworkName( FrameworkName.Identifier, FrameworkName.Version ).ToString();
        this.targetingPacks = new ReadOnlyCollection<TargetingPackInfo>( generatedTargetingPacks );

        EarlyTrace.AssemblyBinder?.WriteLine($"TypeIndexBaseDirectory={this.typeIndexBase}, PacksId={this.targetingPacksId}.");
    }

    protected virtual void InitializeRuntimeStores( IPlatformContext context )
    {
        using var activity = EarlyTrace.AssemblyBinder?.Activity( $"Initializing runtime stores for platform {this.FrameworkName}." );

        // The trailing separator is trimmed because Path.GetFileName returns an empty string for a
        // path ending in one. A directory like ".../shared/Microsoft.NETCore.App/3.1.5/" then
        // yields version "3.1.5" and framework id "Microsoft.NETCore.App".
        string directory = Path.GetFullPath( RuntimeEnvironment.GetRuntimeDirectory().TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) );
        var versionString = Path.GetFileName( directory );
        var frameworkId = Path.GetFileName( Path.GetDirectoryName( directory ) );
        if ( !frameworkId.Equals( "Microsoft.NETCore.App", StringComparison.OrdinalIgnoreCase ) )
        {
            throw new AssertionFailedException( $"Encountered unknown implicit runtime framework {frameworkId},version={versionString}." );
        }

        // NuGetVersion.Parse throws when the directory name is not a valid version.
        var version = NuGetVersion.Parse( versionString );

        var runtimeFrameworks = new List<RuntimeFrameworkInfo>();

        this.defaultRuntimeFramework = new RuntimeFrameworkInfo( frameworkId, version, directory );

        runtimeFrameworks.Add( this.defaultRuntimeFramework );

        // Other shared frameworks are added only when the base framework is referenced. Each is
        // resolved against the running runtime's version, and references that resolve to null are
        // left out.
        if ( context.FrameworkReferences.Any( r => r.Id == "Microsoft.NETCore.App" ) )
        {
            foreach ( var frameworkReference in context.FrameworkReferences )
            {
                if ( frameworkReference.Id != "Microsoft.NETCore.App" )
                {

                    var knownFrameworkReferenceInfo =
                        context.GetKnownFrameworkReference( frameworkReference, this.GetKnownFrameworkReferenceId() );
                    if ( knownFrameworkReferenceInfo != null )
                    {
                        var runtimeFramework = context.GetRuntimeFramework( knownFrameworkReferenceInfo, version );

                        if ( runtimeFramework != null )
                        {
                            runtimeFrameworks.Add( runtimeFramework );
                        }
                    }
                }
            }
        }

        this.runtimeFrameworks = new ReadOnlyCollection<RuntimeFrameworkInfo>( runtimeFrameworks );

        // Create TypeIndex directory name based on runtime libraries.
        var stringBuilder = new StringBuilder();
        var isFirst = true;
        // Sorting by (Id, Version) keeps the hash the same whatever order the references come in;
        // the default runtime is included.
        foreach ( var runtimeFramework in this.runtimeFrameworks.OrderBy( r => (r.Id, r.Version) ) )
        {
            if ( !isFirst )
            {
                stringBuilder.Append( ';' );
            }
            else
            {
                isFirst = false;
            }

            stringBuilder.Append( $"{runtimeFramework.Id},{runtimeFramework.Version}" );
        }

        this.runtimeFrameworksId = HashHelper.GetStringHash( stringBuilder.ToString() );
    }

    public override bool HasReferenceAssemblies( IPlatformContext context )
    {
        // Initialization is lazy here, so the answer is valid even if no caller has initialized
        // the platform.
        this.Initialize( context );

        // A null collection makes the comparison false, so the result is true only when at least
        // one pack was resolved.
        return this.targetingPacks?.Count > 0;
    }

    private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssembliesCore( IPlatformContext context, IReadOnlyList<string> gacDirectories )
    {
        this.Initialize( context );

        // Returns null rather than an empty list when there are no targeting packs.
        if ( !(this.targetingPacks?.Count > 0) )
        {
            return null;
        }

        var list = new List<FrameworkProjectReference>();

        foreach ( var targetingPack in this.targetingPacks )
        {
            var dir = targetingPack.GetAssemblyFolder();

            // Packs with no assembly folder contribute no assemblies.
            if ( dir != null )
            {
                list.AddRange( GetAssemblies( dir, null, true ) );
            }
        }

        return list;
    }

    internal override IEnumerable<FrameworkProjectReference> GetRuntimeAssemblies( IPlatformContext context )
    {
        using var activity = EarlyTrace.AssemblyBinder?.Activity( $"Getting runtime assemblies for {this.FrameworkName}." );

        this.Initialize( context );

        var list = new List<FrameworkProjectReference>();

        // The default runtime framework comes first, followed by the referenced frameworks in
        // reference order.
        foreach ( var runtimeFramework in this.runtimeFrameworks )
        {
            EarlyTrace.AssemblyBinder?.WriteLine( $"Using runtime assemblies from \"{runtimeFramework.Directory}\"." );

            list.AddRange( GetAssemblies( runtimeFramework.Directory, null, false ) );
        }

        return list;
    }

    internal override IEnumerable<IAssemblyBindingPolicy> GetAssemblyBindingPolicies( IPlatformContext context, BindingContext bindingContext )
    {
        // Only the runtime binding context gets a policy; any other context gets an empty
        // sequence.
        if ( bindingContext == BindingContext.Runtime )
        {
            yield return new FrameworkBindingPolicy( this.FrameworkName );
        }
    }

    internal override string GetPlatformDirectory( IPlatformContext context, BindingContext bindingContext )
    {
        this.Initialize( context );

        // Runtime directories are keyed by the runtime hash and reference directories by the
        // targeting pack hash. Any other context uses its enum name and also the targeting pack
        // hash, e.g. typeIndexBase/Rte/<runtimeFrameworksId>.
        return bindingContext switch
        {
            BindingContext.Runtime => Path.Combine( typeIndexBase, "Rte", runtimeFrameworksId ),
            BindingContext.Reference => Path.Combine( typeIndexBase, "Ref", targetingPacksId ),
            _ => Path.Combine( typeIndexBase, bindingContext.ToString(), targetingPacksId )
        };
    }

    internal override IAssemblyIdentity ResolveRuntimeAssembly( IAssemblyName name )
    {
        // This method does not call Initialize, so runtimeFrameworks must already have been filled
        // by another entry point.
        if ( this.runtimeFrameworks == null )
        {
            throw new InvalidOperationException( $"Can't get runtime assemblies before all project references are initialized." );
        }

        var candidates = new List<(RuntimeFrameworkInfo, IAssemblyIdentity)>();

        foreach ( var runtimeFramework in this.runtimeFrameworks )
        {
            if ( AssemblyCandidateLocator.AssemblyExists( runtimeFramework.Directory, name, out var assemblyIdentity ) )
            {
                EarlyTrace.AssemblyBinder?.WriteLine( $"Found candidate assembly in {runtimeFramework}: {assemblyIdentity}" );
                candidates.Add( (runtimeFramework, assemblyIdentity) );
            }
        }

        // One match is returned as is, and no match returns null. With several matches, the first
        // one from a non-default framework wins, in list order, so referenced shared frameworks
        // take precedence over the base runtime.
        if ( candidates.Count == 1 )
        {
            return candidates[0].Item2;
        }
        else if ( candidates.Count > 1 )
        {
            for ( int i = 0; i < candidates.Count; i++ )
            {
                if ( candidates[i].Item1 != this.defaultRuntimeFramework )
                {
                    // Pick the first non-default runtime framework.
                    return candidates[i].Item2;
                }
            }

            // Reached only when every candidate comes from the default runtime framework.
            throw new AssertionFailedException( "Unable to decide which candidate assembly is the correct one." );
        }
        else
        {
            return null;
        }
    }

    protected override string ToStringCore()
    {
        // Before initialization the type index base shows "unknown" and both ids are empty.
        return $"{base.ToStringCore()}, TypeIndexBase={this.typeIndexBase ?? "unknown"}, TargetingPacksId={this.targetingPacksId}, RuntimeFrameworksId={this.runtimeFrameworksId}";
    }
}
