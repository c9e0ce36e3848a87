/*
 * Builds a per-project picture of the .NET platform from the project's items and properties: where
 * the .NET root and targeting packs live, which package repositories exist, which known framework
 * references, Windows SDK versions and resolved targeting packs are declared, and which project
 * references to register for binding. Initialize must be called before anything else, and its
 * steps run in a fixed order because later steps read state that earlier ones set. After that,
 * GetKnownFrameworkReference, GetTargetingPack and GetRuntimeFramework turn framework references
 * into directories on disk. Targeting pack lookups and synthesized Windows SDK references are
 * cached in two dictionaries, which are shared by every call on the instance.
 */
using JetBrains.Annotations;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.AbstractionLayer.Utilities;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Platforms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Context that holds information about the .NET platform, including location
    /// of framework, repositories of assemblies, and parsed SDK references.
    /// </summary>
    public sealed class PlatformContext : IPlatformContext
    {
        /// <summary>
        /// Cache for GetTargetingPack keyed by known framework reference. A null value is stored
        /// when no pack was found, so a failed lookup is answered from the cache instead of probing
        /// the disk again.
        /// </summary>
        private readonly Dictionary<KnownFrameworkReferenceInfo, TargetingPackInfo> targetingPacks = new Dictionary<KnownFrameworkReferenceInfo, TargetingPackInfo>();
        /// <summary>
        /// Windows SDK known framework references created on demand, keyed only by the cleaned
        /// target framework, so all three Windows SDK ids share whichever entry was created first
        /// for a framework.
        /// </summary>
        private readonly Dictionary<NuGetFramework, KnownFrameworkReferenceInfo> synthesizedWindowsSdkReferences = new Dictionary<NuGetFramework, KnownFrameworkReferenceInfo>();

        /// <summary>
        /// Only the helper objects are created here; the platform, path and collection properties
        /// stay unset until Initialize runs. The SDK assembly repository is handed to the platform
        /// info factory, so both work from the same repository.
        /// </summary>
        internal PlatformContext( Project project, string? installedFrameworkDocumentPath, string? visualStudioVersion )
        {
            this.Project = project;
            this.SdkAssemblyRepository = new SdkAssemblyRepository( installedFrameworkDocumentPath, visualStudioVersion );
            this.PlatformInfoFactory = new PlatformInfoFactory( this.SdkAssemblyRepository );
            this.PackageInfoFactory = new PackageInfoFactory();
        }

        /// <summary>
        /// This and the other explicit interface members below forward to the internal properties,
        /// so they return null if read before Initialize has assigned them.
        /// </summary>
        string IPlatformContext.NetCoreRoot => this.NetCoreRoot;

        /// <summary>
        /// Gets the path of the root folder where .NET Core is installed.
        /// </summary>
        internal string NetCoreRoot { get; private set; }

        string IPlatformContext.NetCoreTargetingPacksRoot => this.NetCoreTargetingPacksRoot;

        /// <summary>
        /// Assigned in InitializeNetCoreSdkPaths from the NetCoreTargetingPackRoot property, or
        /// from the packs folder under NetCoreRoot when that property evaluates to empty.
        /// </summary>
        internal string NetCoreTargetingPacksRoot { get; private set; }

        PackageInfoFactory IPlatformContext.PackageInfoFactory => this.PackageInfoFactory;

        internal PackageInfoFactory PackageInfoFactory { get; private set; }

        PlatformInfoFactory IPlatformContext.PlatformInfoFactory => this.PlatformInfoFactory;

        internal PlatformInfoFactory PlatformInfoFactory { get; private set; }

        /// <summary>
        /// Platform of the running process. It is assigned first in Initialize and is later asked
        /// for runtime assemblies and compared against TargetPlatform.
        /// </summary>
        public PlatformInfo NativePlatform { get; private set; }

        /// <summary>
        /// Platform that the processed assembly targets, assigned by InitializeTargetFramework.
        /// </summary>
        public PlatformInfo TargetPlatform { get; private set; }

        SdkAssemblyRepository IPlatformContext.SdkAssemblyRepository => this.SdkAssemblyRepository!;

        internal SdkAssemblyRepository SdkAssemblyRepository { get; private set; }

        /// <summary>
        /// Backed by a HashSet of directory strings, so each directory appears once. Filled from
        /// package references, the NuGet package folder, the SDK fallback folder and the common
        /// dependency directory.
        /// </summary>
        public IReadOnlyCollection<string> RepositoryDirectories { get; private set; }

        /// <summary>
        /// Gets the packages that have been selected for this project.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyDictionary<Version, PackageInfo>> Packages { get; private set; }

        IReadOnlyCollection<KnownFrameworkReferenceInfo> IPlatformContext.KnownFrameworkReferences => this.KnownFrameworkReferences!;

        /// <summary>
        /// Gets the list of last known framework references; this does not include framework references
        /// that are already installed. 
        /// </summary>
        internal IReadOnlyCollection<KnownFrameworkReferenceInfo> KnownFrameworkReferences { get; private set; }

        IReadOnlyCollection<WindowsSdkVersionInfo> IPlatformContext.WindowsSdkVersions => this.WindowsSdkVersions!;

        internal IReadOnlyCollection<WindowsSdkVersionInfo> WindowsSdkVersions { get; private set; }

        IReadOnlyCollection<FrameworkReferenceInfo> IPlatformContext.FrameworkReferences => this.FrameworkReferences!;

        internal IReadOnlyCollection<FrameworkReferenceInfo> FrameworkReferences { get; private set; }

        /// <summary>
        /// Built from the project's ResolvedTargetingPack items; GetTargetingPack searches this
        /// list before probing the disk.
        /// </summary>
        internal IReadOnlyCollection<TargetingPackInfo> ResolvedTargetingPacks { get; private set; }

        TargetingPackInfo IPlatformContext.GetTargetingPack( string targetingPackName, NuGetVersion targetingPackVersion, NuGetFramework targetFramework )
            => this.GetTargetingPack( targetingPackName, targetingPackVersion, targetFramework );

        /// <summary>
        /// Null if this object is used at design time.
        /// </summary>
        public Project Project { get; }

        IProject IPlatformContext.Project => this.Project!;

        /// <summary>
        /// The steps depend on each other: the native platform must exist before
        /// InitializeProjectReferences asks it for runtime assemblies, binding policies are made
        /// from the references that step registers, and validation compares the native and target
        /// platforms set before it. When CoreBenchmark.PlatformContext is null, the using blocks
        /// receive null and nothing is measured.
        /// </summary>
        internal void Initialize()
        {
            using ( CoreBenchmark.PlatformContext?.Measure( "Initialize" ) )
            {
                this.NativePlatform = this.PlatformInfoFactory.GetNativePlatform();

                using ( CoreBenchmark.PlatformContext?.Measure( "InitializeNetCoreSdkPaths" ) )
                {
                    this.InitializeNetCoreSdkPaths();
                }

                using ( CoreBenchmark.PlatformContext?.Measure( "InitializeFrameworkReferences" ) )
                {
                    this.InitializeFrameworkReferences();
                }

                using ( CoreBenchmark.PlatformContext?.Measure( "InitializeProjectReferences" ) )
                {
                    this.InitializeProjectReferences();
                }

                this.NativePlatform.Initialize( this );

                using ( CoreBenchmark.PlatformContext?.Measure( "InitializeBindingPolicies" ) )
                {
                    // Must follow InitializeProjectReferences, since it reads the project
                    // references that step added to both binding contexts.
                    this.InitializeBindingPolicies();
                }

                // The target platform is resolved only after the native platform, because it falls
                // back to the native framework name when the input assembly declares none.
                this.InitializeTargetFramework();

                this.ValidateTargetFramework();

            }
        }

        /// <summary>
        /// Adds one binding policy per registered reference, with null as the second argument.
        /// Every reference-context entry gets a policy by reference assembly name, while
        /// runtime-context entries get one only when they have a runtime assembly name.
        /// </summary>
        private void InitializeBindingPolicies()
        {
            foreach ( ProjectReference reference in this.Project!.BindingConfiguration.ReferenceContext.ProjectReferences )
            {
                this.Project.BindingConfiguration.ReferenceContext.AssemblyBindingPolicies.Add(
                    new AssemblyBindingPolicy( reference.ReferenceAssemblyName, null ) );
            }

            foreach ( ProjectReference reference in this.Project.BindingConfiguration.RuntimeContext.ProjectReferences )
            {
                if ( reference.RuntimeAssemblyName != null )
                {
                    this.Project.BindingConfiguration.RuntimeContext.AssemblyBindingPolicies.Add(
                        new AssemblyBindingPolicy( reference.RuntimeAssemblyName, null ) );
                }
            }
        }

        /// <summary>
        /// Turns ProjectReference and OtherReference items into reference objects, registers them
        /// with the binding configuration, and along the way collects package repository
        /// directories and an index from package name to version to package.
        /// </summary>
        private void InitializeProjectReferences()
        {
            ProjectReferenceFactory projectReferenceFactory = new ProjectReferenceFactory( this );

            // Keys references by their evaluated path, ignoring case, and drops items that
            // evaluate to blank. A later duplicate replaces an earlier one only if it carries a
            // FusionName attribute. Example: two items for the same path, the first with
            // FusionName and the second without, keep the first; if the second has FusionName, it
            // wins.
            Dictionary<string, ItemConfiguration> GetReferences( IEnumerable<ItemConfiguration> references )
            {
                Dictionary<string, ItemConfiguration> result = new Dictionary<string, ItemConfiguration>( StringComparer.OrdinalIgnoreCase );

                foreach ( ItemConfiguration item in references )
                {
                    string path = this.Project!.Evaluate( item.Value!, null );

                    if ( !string.IsNullOrWhiteSpace( path ) )
                    {
                        if ( !result.ContainsKey( path ) || !string.IsNullOrEmpty( item.GetAttribute( "FusionName" ) ) )
                        {
                            result[path] = item;
                        }
                    }
                }

                return result;
            }

            Dictionary<string, ItemConfiguration> projectReferences =
                GetReferences( this.Project!.GetItems( "ProjectReference" ) );

            // An OtherReference is dropped when its raw item value, before evaluation, equals an
            // evaluated ProjectReference path.
            Dictionary<string, ItemConfiguration> otherReferences =
                GetReferences( this.Project.GetItems( "OtherReference" ).Where( i => !projectReferences.ContainsKey( i.Value! ) ) );

            HashSet<string> packageRepositoryDirectories = new HashSet<string>();
            Dictionary<string, Dictionary<Version, PackageInfo>> packages =
                new Dictionary<string, Dictionary<Version, PackageInfo>>( StringComparer.OrdinalIgnoreCase );

            // Only package references contribute. The package's repository directory is always
            // recorded, but for a given name and version only the first package seen is kept.
            void AddPackage( ProjectReference projectReference )
            {
                if ( projectReference is PackageProjectReference package )
                {
                    packageRepositoryDirectories.Add( package.Package.RepositoryDirectory );

                    if ( !packages.TryGetValue( package.Package.Name, out Dictionary<Version, PackageInfo>? versions ) )
                    {
                        versions = new Dictionary<Version, PackageInfo>();
                        packages.Add( package.Package.Name, versions );
                    }

                    if ( !versions.ContainsKey( package.Package.Version.Version ) )
                    {
                        versions.Add( package.Package.Version.Version, package.Package );
                    }
                }
            }

            // Each existing project reference goes into both the reference and runtime contexts;
            // paths that do not exist on disk are skipped without a message. A package with a
            // tools directory also adds that directory as a plug-in search path.
            foreach ( KeyValuePair<string, ItemConfiguration> reference in projectReferences )
            {
                if ( File.Exists( reference.Key ) )
                {
                    ProjectReference projectReference = projectReferenceFactory.Create( reference.Key );

                    if ( projectReference is PackageProjectReference packageProjectReference &&
                         packageProjectReference.Package.ToolsDirectory != null )
                    {
                        this.Project.AddPath( packageProjectReference.Package.ToolsDirectory, SearchPathUsages.PlugIn );
                    }

                    AddPackage( projectReference );

                    this.Project.BindingConfiguration.ReferenceContext.ProjectReferences.Add( projectReference );
                    this.Project.BindingConfiguration.RuntimeContext.ProjectReferences.Add( projectReference );
                }
            }

            // Other references are registered only as additional runtime references, never in the
            // reference context.
            foreach ( KeyValuePair<string, ItemConfiguration> reference in otherReferences )
            {
                if ( File.Exists( reference.Key ) )
                {
                    ProjectReference projectReference = projectReferenceFactory.Create( reference.Key );

                    AddPackage( projectReference );

                    this.Project.BindingConfiguration.RuntimeContext.AdditionalReferences.Add( projectReference );
                }
            }

            // Add the NuGet package repository (typically %USERPROFILE%\.nuget\packages) as a special directory.
            string? nugetPackages = Environment.GetEnvironmentVariable( "NUGET_PACKAGES" );

            // A blank variable is treated as unset; Directory.Exists returns false for null, so
            // the user-profile folder is tried instead.
            if ( string.IsNullOrWhiteSpace( nugetPackages ) )
            {
                nugetPackages = null;
            }

            string builtIn = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), ".nuget", "packages" );

            // At most one of the two is added: the NUGET_PACKAGES folder when it exists, otherwise
            // the default folder under the user profile.
            if ( Directory.Exists( nugetPackages ) )
            {
                packageRepositoryDirectories.Add( nugetPackages! );
            }
            else if ( Directory.Exists( builtIn ) )
            {
                packageRepositoryDirectories.Add( builtIn );
            }

            // Add the .NET SDK's fallback folder as a package directory (PS-994).
            string fallback = Path.Combine( Path.GetDirectoryName( Path.GetDirectoryName( Path.GetDirectoryName( RuntimeEnvironment.GetRuntimeDirectory()!.TrimEnd( Path.DirectorySeparatorChar ) ) ) )!, "sdk", "NuGetFallbackFolder" );

            // The fallback path is three folders above the runtime directory plus
            // sdk/NuGetFallbackFolder; for a runtime directory like
            // <root>/shared/<framework>/<version>/, trimming the trailing separator lets each
            // GetDirectoryName remove one real folder, giving <root>/sdk/NuGetFallbackFolder.
            if ( Directory.Exists( fallback ) )
            {
                packageRepositoryDirectories.Add( fallback );
            }

#pragma warning disable SDK0006 // Types of directories known to CoreEngine should not be used directly
            if ( CommonDirectory.Dependency != null && Directory.Exists( CommonDirectory.Dependency ) )
            {
                packageRepositoryDirectories.Add( CommonDirectory.Dependency );
            }
#pragma warning restore SDK0006 // Types of directories known to CoreEngine should not be used directly

            // Assigned before the native platform is asked for runtime assemblies, since that call
            // receives this context.
            this.RepositoryDirectories = packageRepositoryDirectories;

            foreach ( FrameworkProjectReference frameworkAssemblyName in this.NativePlatform!.GetRuntimeAssemblies( this ) )
            {
                this.Project.BindingConfiguration.RuntimeContext!.RuntimeReferences.Add( frameworkAssemblyName );
            }

            // The copy keeps the case-insensitive comparer of the source; the inner dictionaries
            // are the same instances, exposed only through the read-only interface.
            Dictionary<string, IReadOnlyDictionary<Version, PackageInfo>> readOnlyPackages =
                new Dictionary<string, IReadOnlyDictionary<Version, PackageInfo>>( packages.Count, packages.Comparer );

            foreach ( KeyValuePair<string, Dictionary<Version, PackageInfo>> kvp in packages )
            {
                readOnlyPackages.Add( kvp.Key, kvp.Value );
            }

            this.Packages = readOnlyPackages;
        }

        /// <summary>
        /// NetCoreRootOverride wins over NetCoreRoot; when both evaluate to empty, the root is
        /// derived from the running runtime's directory by going up three folders, e.g.
        /// &lt;root&gt;/shared/&lt;framework&gt;/&lt;version&gt; gives &lt;root&gt;.
        /// </summary>
        private void InitializeNetCoreSdkPaths()
        {
            string overridenRoot = this.Project.Evaluate( "{$NetCoreRootOverride}", null );
            this.NetCoreRoot = string.IsNullOrEmpty( overridenRoot ) ? this.Project.Evaluate( "{$NetCoreRoot}", null ) : overridenRoot;

            if ( string.IsNullOrEmpty( this.NetCoreRoot ) )
            {
                string runtimeDirectory = Path.GetFullPath( RuntimeEnvironment.GetRuntimeDirectory()!.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) );
                this.NetCoreRoot = Path.GetDirectoryName( Path.GetDirectoryName( Path.GetDirectoryName( runtimeDirectory ) ) )!;
            }

            this.NetCoreTargetingPacksRoot = this.Project.Evaluate( "{$NetCoreTargetingPackRoot}", null );
            if ( string.IsNullOrEmpty( this.NetCoreTargetingPacksRoot ) )
            {
                this.NetCoreTargetingPacksRoot = Path.Combine( this.NetCoreRoot, "packs" );
            }
        }

        /// <summary>
        /// Parses four kinds of project items into read-only lists: known framework references,
        /// Windows SDK versions, framework references and resolved targeting packs. A malformed
        /// version or boolean attribute makes its Parse call throw, which aborts Initialize.
        /// </summary>
        private void InitializeFrameworkReferences()
        {
            List<KnownFrameworkReferenceInfo> knownFrameworkReferences = new List<KnownFrameworkReferenceInfo>();

            foreach ( ItemConfiguration item in this.Project!.GetItems( "KnownFrameworkReference" ) )
            {
                string id = item.Value!;
                string targetingPackName = item.GetAttribute( "TargetingPackName" )!;
                string targetingPackVersionString = item.GetAttribute( "TargetingPackVersion" )!;
                // TargetingPackVersion is required: a missing value reaches NuGetVersion.Parse and
                // throws.
                NuGetVersion targetingPackVersion = NuGetVersion.Parse( targetingPackVersionString );
                string? targetFrameworkString = item.GetAttribute( "TargetFramework" );
                // An empty TargetFramework becomes null, so such an entry never matches an exact
                // framework comparison in the lookups below.
                NuGetFramework? targetFramework = !string.IsNullOrEmpty( targetFrameworkString ) ? NuGetFramework.Parse( targetFrameworkString ) : null;
                string? profile = item.GetAttribute( "Profile" );
                string? runtimeFrameworkName = item.GetAttribute( "RuntimeFrameworkName" );
                string? defaultRuntimeFrameworkVersionString = item.GetAttribute( "DefaultRuntimeFrameworkVersion" );
                // These versions are checked only for null, so an attribute that is present but
                // empty still reaches NuGetVersion.Parse.
                NuGetVersion? defaultRuntimeFrameworkVersion = defaultRuntimeFrameworkVersionString != null ? NuGetVersion.Parse( defaultRuntimeFrameworkVersionString ) : null;
                string? latestRuntimeFrameworkVersionString = item.GetAttribute( "LatestRuntimeFrameworkVersion" );
                NuGetVersion? latestRuntimeFrameworkVersion = latestRuntimeFrameworkVersionString != null ? NuGetVersion.Parse( latestRuntimeFrameworkVersionString ) : null;
                string? runtimePackAlwaysCopyLocalString = item.GetAttribute( "RuntimePackAlwaysCopyLocal" );
                // Missing or empty means no preference (null); any other text must be a value
                // bool.Parse accepts, such as true or false in any casing, or parsing throws.
                bool? runtimePackAlwaysCopyLocal =
                    string.IsNullOrEmpty( runtimePackAlwaysCopyLocalString )
                    ? (bool?) null
                    : bool.Parse( runtimePackAlwaysCopyLocalString );
                string? runtimePackNamePatterns = item.GetAttribute( "RuntimePackNamePatterns" );
                string? runtimePackRuntimeIdentifiers = item.GetAttribute( "RuntimePackRuntimeIdentifiers" );

                knownFrameworkReferences.Add(
                    new KnownFrameworkReferenceInfo(
                        id, targetingPackName, targetingPackVersion, targetFramework, profile,
                        runtimeFrameworkName, defaultRuntimeFrameworkVersion,
                        latestRuntimeFrameworkVersion, runtimePackAlwaysCopyLocal,
                        runtimePackNamePatterns, runtimePackRuntimeIdentifiers ) );
            }

            this.KnownFrameworkReferences = new ReadOnlyCollection<KnownFrameworkReferenceInfo>( knownFrameworkReferences );

            List<WindowsSdkVersionInfo> windowsSdkVersions = new List<WindowsSdkVersionInfo>();

            // Each item's value is the target platform version and its attributes give the minimum
            // .NET version and the SDK package version; each part is left null when its attribute
            // is absent.
            foreach ( ItemConfiguration item in this.Project.GetItems( "WindowsSdkVersions" ) ) 
            {
                string? targetPlatformVersionString = item.Value;
                NuGetVersion? targetPlatformVersion = targetPlatformVersionString != null ? NuGetVersion.Parse( targetPlatformVersionString ) : null;

                string? dotnetVersionString = item.GetAttribute( "MinimumNETVersion" );
                Version? dotnetTargetFrameworkVersion = dotnetVersionString != null ? NuGetVersion.Parse( dotnetVersionString )?.Version : null;
                
                string? packageVersionString = item.GetAttribute( "WindowsSdkPackageVersion" );
                NuGetVersion? packageVersion = packageVersionString != null ? NuGetVersion.Parse( packageVersionString ) : null;

                WindowsSdkVersionInfo windowsSdkVersion = new( targetPlatformVersion, dotnetTargetFrameworkVersion, packageVersion );
                windowsSdkVersions.Add( windowsSdkVersion );
            }

            this.WindowsSdkVersions = new ReadOnlyCollection<WindowsSdkVersionInfo>( windowsSdkVersions );

            List<FrameworkReferenceInfo> frameworkReferences = new List<FrameworkReferenceInfo>();
            
            // Framework references carry only their id; they are matched to known framework
            // references later, in GetKnownFrameworkReference.
            foreach ( ItemConfiguration item in this.Project.GetItems( "FrameworkReference" ) )
            {
                string id = item.Value!;
                FrameworkReferenceInfo frameworkReference = new FrameworkReferenceInfo( id );
                frameworkReferences.Add( frameworkReference );
            }

            this.FrameworkReferences = new ReadOnlyCollection<FrameworkReferenceInfo>( frameworkReferences );

            List<TargetingPackInfo> targetingPacks = new List<TargetingPackInfo>();

            foreach ( ItemConfiguration item in this.Project.GetItems( "ResolvedTargetingPack" ) )
            {
                string id = item.Value!;
                // The package name is taken from the first present attribute among PackageName,
                // NuGetPackageName and NuGetPackageId, and the version from PackageVersion or
                // NuGetPackageVersion; if neither version attribute exists, parsing throws.
                string? nuGetPackageName = item.GetAttribute( "PackageName" ) ?? item.GetAttribute( "NuGetPackageName" ) ?? item.GetAttribute( "NuGetPackageId" );
                string? nuGetPackageVersionString = item.GetAttribute( "PackageVersion" ) ?? item.GetAttribute( "NuGetPackageVersion" );
                string? nuGetPackageDirectory = item.GetAttribute( "PackageDirectory" );
                NuGetVersion? nuGetPackageVersion = NuGetVersion.Parse( nuGetPackageVersionString );
                string? targetFrameworkString = item.GetAttribute( "TargetFramework" );
                NuGetFramework? targetFramework = !string.IsNullOrEmpty( targetFrameworkString ) ? NuGetFramework.Parse( targetFrameworkString ) : null;
                string? profile = item.GetAttribute( "Profile" );

                TargetingPackInfo targetingPackInfo =
                    new TargetingPackInfo(
                        id, nuGetPackageName, nuGetPackageVersion, nuGetPackageDirectory,
                        profile, targetFramework );

                targetingPacks.Add( targetingPackInfo );
            }

            this.ResolvedTargetingPacks = new ReadOnlyCollection<TargetingPackInfo>( targetingPacks );
        }

        KnownFrameworkReferenceInfo? IPlatformContext.GetKnownFrameworkReference( FrameworkReferenceInfo frameworkReference, NuGetFramework targetFramework )
            => this.GetKnownFrameworkReference( frameworkReference, targetFramework );

        /// <summary>
        /// Tries an exact match on id and cleaned framework first. If none is found, Windows SDK
        /// ids get a synthesized entry, and every other id gets the entry with that id whose
        /// framework is nearest compatible, or null when none is compatible.
        /// </summary>
        internal KnownFrameworkReferenceInfo? GetKnownFrameworkReference( FrameworkReferenceInfo frameworkReference, NuGetFramework targetFramework )
        {
            // ignore platform version - just use major/minor
            NuGetFramework cleanTargetFramework = new NuGetFramework( targetFramework.Framework, new Version( targetFramework.Version.Major, targetFramework.Version.Minor ), targetFramework.Platform, targetFramework.PlatformVersion );

            // The cleaned framework keeps only the major and minor parts of the framework version,
            // plus the platform and platform version, so a target version such as 8.0.1 is
            // compared as 8.0.
            KnownFrameworkReferenceInfo? match = this.KnownFrameworkReferences.Where( x => x.Id == frameworkReference.Id && x.TargetFramework == cleanTargetFramework ).FirstOrDefault();

            if ( match == null )
            {
                switch ( frameworkReference.Id )
                {
                    case "Microsoft.Windows.SDK.NET.Ref":
                    case "Microsoft.Windows.SDK.NET.Ref.Windows":
                    case "Microsoft.Windows.SDK.NET.Ref.Xaml":
                        // A synthesized entry is cached only when GetWindowsSdkInfo finds a
                        // matching SDK version; otherwise match stays null and a later call tries
                        // again.
                        if ( !this.synthesizedWindowsSdkReferences.TryGetValue( cleanTargetFramework, out match ) )
                        {
                            WindowsSdkVersionInfo? windowsSdk = this.GetWindowsSdkInfo( cleanTargetFramework );

                            if ( windowsSdk != null )
                            {
                                // The SDK package version is used as the targeting pack version
                                // and as both the default and latest runtime version; runtime
                                // packs are named after the id, with the runtime identifier any.
                                match = new KnownFrameworkReferenceInfo(
                                    id: frameworkReference.Id,
                                    targetingPackName: frameworkReference.Id,
                                    targetingPackVersion: windowsSdk.WindowsSdkPackageVersion,
                                    targetFramework: cleanTargetFramework,
                                    profile: null,
                                    runtimeFrameworkName: null,
                                    defaultRuntimeFrameworkVersion: windowsSdk.WindowsSdkPackageVersion,
                                    latestRuntimeFrameworkVersion: windowsSdk.WindowsSdkPackageVersion,
                                    runtimePackAlwaysCopyLocal: true,
                                    runtimePackNamePatterns: frameworkReference.Id,
                                    runtimePackRuntimeIdentifiers: "any" );

                                this.synthesizedWindowsSdkReferences.Add( cleanTargetFramework, match );
                            }
                        }

                        break;

                    default:
                        // GetNearest applies NuGet compatibility rules to the TargetFramework of
                        // each candidate with the same id.
                        KnownFrameworkReferenceInfo[] knownFrameworkReferencesById = this.KnownFrameworkReferences.Where( x => x.Id == frameworkReference.Id ).ToArray();
                        match = NuGetFrameworkUtility.GetNearest( knownFrameworkReferencesById, cleanTargetFramework, x => x.TargetFramework );

                        break;
                }
            }

            return match;
        }

        WindowsSdkVersionInfo? IPlatformContext.GetWindowsSdkInfo( NuGetFramework targetFramework ) => this.GetWindowsSdkInfo( targetFramework );

        /// <summary>
        /// Returns null unless the target is .NET with the windows platform (case-insensitive) and
        /// platform major version 10, e.g. net8.0-windows10.0.19041.0. Otherwise it keeps SDK
        /// entries with exactly that platform version and a minimum .NET version no higher than the
        /// target's major.minor, and returns the one with the highest minimum.
        /// </summary>
        internal WindowsSdkVersionInfo? GetWindowsSdkInfo( NuGetFramework targetFramework )
        {
            // Windows TFMs are only for .NET
            if ( targetFramework.Framework != FrameworkConstants.FrameworkIdentifiers.NetCoreApp || !StringComparer.OrdinalIgnoreCase.Equals( targetFramework.Platform, "windows" ) || targetFramework.PlatformVersion.Major != 10 )
            {
                return null;
            }
          
            Version targetFrameworkVersion = new Version( targetFramework.Version.Major, targetFramework.Version.Minor );
            
            WindowsSdkVersionInfo? match = this.WindowsSdkVersions.Where( x => x.TargetPlatformVersion.Version == targetFramework.PlatformVersion && x.MinimumTargetFrameworkVersion <= targetFrameworkVersion ).OrderByDescending( x => x.MinimumTargetFrameworkVersion ).FirstOrDefault();
            
            return match;
        }

        /// <summary>
        /// Needs an exact match on pack name, pack version and target framework among the known
        /// references; otherwise it returns null without touching the cache.
        /// </summary>
        internal TargetingPackInfo? GetTargetingPack( string targetingPackName, NuGetVersion targetingPackVersion, NuGetFramework targetFramework )
        {
            KnownFrameworkReferenceInfo? knownFrameworkReference =
                this.KnownFrameworkReferences!
                .FirstOrDefault( x => x.TargetingPackName == targetingPackName && x.TargetingPackVersion == targetingPackVersion && x.TargetFramework == targetFramework );

            if ( knownFrameworkReference == null )
            {
                return null;
            }

            return this.GetTargetingPack( knownFrameworkReference );
        }

        TargetingPackInfo? IPlatformContext.GetTargetingPack( KnownFrameworkReferenceInfo knownFrameworkReference )
            => this.GetTargetingPack( knownFrameworkReference );

        /// <summary>
        /// Answers from the cache when it can. Otherwise it looks for a resolved targeting pack
        /// with the same pack name, framework and profile, then probes the disk for a directory.
        /// Whatever it finds, null included, is cached for this known reference.
        /// </summary>
        internal TargetingPackInfo? GetTargetingPack( KnownFrameworkReferenceInfo knownFrameworkReference )
        {
            if ( this.targetingPacks.TryGetValue( knownFrameworkReference, out TargetingPackInfo? targetingPackInfo ) )
            {
                return targetingPackInfo;
            }

            // The version is not part of this match, so a resolved pack of a different version is
            // still returned.
            targetingPackInfo =
                this.ResolvedTargetingPacks!.FirstOrDefault(
                    x => x.PackageName == knownFrameworkReference.TargetingPackName && x.TargetFramework == knownFrameworkReference.TargetFramework && x.Profile == knownFrameworkReference.Profile );

            if ( targetingPackInfo == null )
            {
                string? directory = this.FindTargetingPackDirectory( knownFrameworkReference );

                if ( directory != null )
                {
                    targetingPackInfo = new(
                        id: knownFrameworkReference.Id,
                        packageName: knownFrameworkReference.TargetingPackName,
                        packageVersion: knownFrameworkReference.TargetingPackVersion,
                        packageDirectory: directory,
                        profile: knownFrameworkReference.Profile,
                        targetFramework: knownFrameworkReference.TargetFramework );
                }
            }

            this.targetingPacks.Add( knownFrameworkReference, targetingPackInfo );

            return targetingPackInfo;
        }

        /// <summary>
        /// Supplies this context's packs root and repository directories with Directory.Exists as
        /// the probe. A reference with no targeting pack version yields null.
        /// </summary>
        private string? FindTargetingPackDirectory( KnownFrameworkReferenceInfo knownFrameworkReference )
            => FindTargetingPackDirectory(
                this.NetCoreTargetingPacksRoot,
                this.RepositoryDirectories,
                knownFrameworkReference.TargetingPackName,
                knownFrameworkReference.TargetingPackVersion?.ToString(),
                Directory.Exists );

        /// <summary>
        /// Probes candidate folders in order and returns the first that exists: first packs
        /// root/name/version, then for each repository directory in enumeration order
        /// repository/name/version and repository/lowercased name/version. Example: Foo.Ref 8.0.0
        /// with repository /r tries &lt;packs&gt;/Foo.Ref/8.0.0, /r/Foo.Ref/8.0.0,
        /// /r/foo.ref/8.0.0. The existence check is a parameter, so callers can supply their own.
        /// </summary>
        internal static string? FindTargetingPackDirectory(
            string? targetingPacksRoot,
            IEnumerable<string>? repositoryDirectories,
            string? packageName,
            string? packageVersion,
            Func<string, bool> directoryExists )
        {
            // Without both a name and a version no path can be formed, so nothing is probed.
            if ( string.IsNullOrEmpty( packageName ) || string.IsNullOrEmpty( packageVersion ) )
            {
                return null;
            }

            if ( !string.IsNullOrEmpty( targetingPacksRoot ) )
            {
                string directory = Path.Combine( targetingPacksRoot, packageName!, packageVersion! );

                if ( directoryExists( directory ) )
                {
                    return directory;
                }
            }

            if ( repositoryDirectories == null )
            {
                return null;
            }

            // Only the name is lowercased; the version string is used as given.
            string lowerCasePackageName = packageName!.ToLowerInvariant();

            foreach ( string repositoryDirectory in repositoryDirectories )
            {
                // Empty repository entries are skipped, since Path.Combine would otherwise probe a
                // path relative to the current directory.
                if ( string.IsNullOrEmpty( repositoryDirectory ) )
                {
                    continue;
                }

                string packageDirectory = Path.Combine( repositoryDirectory, packageName, packageVersion! );

                if ( directoryExists( packageDirectory ) )
                {
                    return packageDirectory;
                }

                // Skips the second probe when the name is already all lowercase, because it would
                // test the same path again.
                if ( lowerCasePackageName != packageName )
                {
                    string lowerCasePackageDirectory = Path.Combine( repositoryDirectory, lowerCasePackageName, packageVersion! );

                    if ( directoryExists( lowerCasePackageDirectory ) )
                    {
                        return lowerCasePackageDirectory;
                    }
                }
            }

            return null;
        }

        [PublicAPI]
        internal static string FormatTargetingPackNotInstalledMessage( IPlatformContext platformContext, KnownFrameworkReferenceInfo knownFrameworkReference )
        {
            string expectedDirectory = Path.Combine( platformContext.NetCoreTargetingPacksRoot ?? string.Empty, knownFrameworkReference.TargetingPackName ?? string.Empty, knownFrameworkReference.TargetingPackVersion?.ToString() ?? string.Empty );
            string searchedDirectories = expectedDirectory + "\" or \"" + string.Join( "; ", platformContext.RepositoryDirectories );

            return $"Requested targeting pack {knownFrameworkReference.TargetingPackName}, version={knownFrameworkReference.TargetingPackVersion} " +
                   $"is not installed in \"{searchedDirectories}\"";
        }

        RuntimeFrameworkInfo? IPlatformContext.GetRuntimeFramework( KnownFrameworkReferenceInfo knownFrameworkReference, NuGetVersion runtimeFrameworkVersion )
            => this.GetRuntimeFramework( knownFrameworkReference, runtimeFrameworkVersion );

        /// <summary>
        /// Handles three cases. With no runtime framework name it returns null. A Windows SDK ref
        /// runtime pack with identifier any is resolved from its targeting pack or a versioned pack
        /// folder. Anything else is looked up under
        /// NetCoreRoot/shared/&lt;name&gt;/&lt;version&gt;. The last two cases throw
        /// AssertionFailedException when nothing suitable is installed.
        /// </summary>
        internal RuntimeFrameworkInfo? GetRuntimeFramework( KnownFrameworkReferenceInfo knownFrameworkReference, NuGetVersion runtimeFrameworkVersion )
        {
            if ( knownFrameworkReference.RuntimeFrameworkName == null )
            {
                return null;
            }
            else if (
                StringComparer.OrdinalIgnoreCase.Equals( "Microsoft.Windows.SDK.NET.Ref", knownFrameworkReference.RuntimePackNamePatterns )
             && StringComparer.OrdinalIgnoreCase.Equals( "any", knownFrameworkReference.RuntimePackRuntimeIdentifiers ) )
            {
                // The targeting pack directory, when one is found, doubles as the runtime pack
                // directory, together with the pack's version.
                TargetingPackInfo? targetingPack = this.GetTargetingPack( knownFrameworkReference );

                if ( targetingPack != null )
                {
                    return new(
                        knownFrameworkReference.RuntimePackNamePatterns,
                        targetingPack.PackageVersion,
                        targetingPack.PackageDirectory );
                }

                // This candidate is built from NetCoreRoot/packs directly, independent of
                // NetCoreTargetingPacksRoot, and is tried before the repository candidates.
                string fallbackTargetingPack = Path.Combine( NetCoreRoot, "packs", knownFrameworkReference.RuntimePackNamePatterns );
                string[] packRepositoryCandidates = this.RepositoryDirectories.Select( x => Path.Combine( x, knownFrameworkReference.RuntimePackNamePatterns ) ).ToArray();

                foreach ( string candidate in [fallbackTargetingPack, ..packRepositoryCandidates] )
                {
                    string directory = Path.Combine( candidate, knownFrameworkReference.DefaultRuntimeFrameworkVersion!.ToString() );

                    if ( Directory.Exists( directory ) )
                    {
                        return new(
                            knownFrameworkReference.RuntimePackNamePatterns,
                            knownFrameworkReference.DefaultRuntimeFrameworkVersion,
                            directory );
                    }
                }

                throw new AssertionFailedException( $"Requested runtime framework {knownFrameworkReference.RuntimePackNamePatterns}, version {knownFrameworkReference.DefaultRuntimeFrameworkVersion} " +
                    $"is not installed on the machine." );
            }
            else
            {
                NuGetVersion? version = null;
                string? directory = null;
                // The requested version is always tried. Only when it is a prerelease are the
                // latest and default known versions added as fallbacks; null entries are skipped.
                NuGetVersion?[] candidateVersions = [
                    runtimeFrameworkVersion,
                    runtimeFrameworkVersion.IsPrerelease ? knownFrameworkReference.LatestRuntimeFrameworkVersion : null,
                    runtimeFrameworkVersion.IsPrerelease ? knownFrameworkReference.DefaultRuntimeFrameworkVersion : null,
                ];

                foreach ( NuGetVersion? candidateVersion in candidateVersions )
                {
                    if ( candidateVersion == null )
                    {
                        continue;
                    }

                    // A candidate counts only when its major and minor match the requested version
                    // and its shared folder exists. Example: requested 8.0.0-preview.3 with latest
                    // 8.0.0-rc.1 tries the preview folder first, then the rc folder.
                    string candidateDirectory = Path.Combine( this.NetCoreRoot, "shared", knownFrameworkReference.RuntimeFrameworkName, candidateVersion.ToString() );

                    // We can only use the runtime framework if it is based on the same version of the runtime pack.
                    if ( candidateVersion.Major == runtimeFrameworkVersion.Major
                      && candidateVersion.Minor == runtimeFrameworkVersion.Minor
                      && Directory.Exists( candidateDirectory ) )
                    {
                        version = candidateVersion;
                        directory = candidateDirectory;
                        break;
                    }
                }

                // Fallback scan of every installed version folder of this framework. Each folder
                // name must parse as a NuGet version or the scan throws. The highest version with
                // the same major.minor that is above the requested one wins; e.g. requested 8.0.2
                // with 8.0.1, 8.0.4, 8.0.6 and 9.0.0 installed picks 8.0.6.
                if ( directory == null || !Directory.Exists( directory ) )
                {
                    // Candidate could not be found. We can also use a frameworks of a higher revision on the same runtime.

                    NuGetVersion? bestCandidate = null;

                    string packageDirectory = Path.Combine( this.NetCoreRoot, "shared", knownFrameworkReference.RuntimeFrameworkName );

                    if ( Directory.Exists( packageDirectory ) )
                    {
                        foreach ( string candidateVersion in Directory.GetDirectories( packageDirectory ) )
                        {
                            string versionDirectoryName = Path.GetFileName( candidateVersion.TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) );
                            NuGetVersion cleanVersion = NuGetVersion.Parse( versionDirectoryName );

                            if ( cleanVersion.Major == runtimeFrameworkVersion.Major
                              && cleanVersion.Minor == runtimeFrameworkVersion.Minor
                              && cleanVersion > runtimeFrameworkVersion )
                            {
                                if ( bestCandidate == null || cleanVersion > bestCandidate )
                                {
                                    bestCandidate = cleanVersion;
                                }
                            }


                            // When both versions are prereleases with the same number of labels
                            // and all labels but the last are equal, this folder replaces the
                            // current best without a major, minor or ordering check. Example:
                            // requested 9.0.0-preview.3 accepts 9.0.0-preview.5, because the
                            // labels [preview, 3] and [preview, 5] differ only in the last one.
                            if ( cleanVersion.IsPrerelease
                              && runtimeFrameworkVersion.IsPrerelease
                              && cleanVersion.ReleaseLabels.Count() == runtimeFrameworkVersion.ReleaseLabels.Count() )
                            {
                                bool releaseLabelEqualExceptLast = true;
                                string[] cleanVersionLabels = cleanVersion.ReleaseLabels.ToArray();
                                string[] objectVersionLabels = runtimeFrameworkVersion.ReleaseLabels.ToArray();

                                for ( int i = 0; i < cleanVersionLabels.Length - 1; i++ )
                                {
                                    if ( !StringComparer.Ordinal.Equals( cleanVersionLabels[i], objectVersionLabels[i] ) )
                                    {
                                        releaseLabelEqualExceptLast = false;
                                    }
                                }

                                if ( releaseLabelEqualExceptLast )
                                {
                                    bestCandidate = cleanVersion;
                                }
                            }
                        }

                        if ( bestCandidate != null )
                        {
                            version = bestCandidate;
                            directory = Path.Combine( this.NetCoreRoot, "shared", knownFrameworkReference.RuntimeFrameworkName, version.ToString() );
                        }
                    }
                }

                // With no directory found, the desktop framework on a non-Windows OS yields null.
                // Every other case throws, and the message lists the candidate versions tried
                // first.
                if ( directory == null || !Directory.Exists( directory ) )
                {
                    // Runtime is not installed, we can't do anything. IIS hosting can bring runtimes without including them in the SDK,
                    // that's why we can't require that the runtime is installed. This was the case for Microsoft.AspNet.Core.App.

                    // However it would be best to handle Microsoft.WindowsDesktop.App. Microsoft.Windows.SDK.NET.Ref was already handled above. (PS-1181)

                    if ( knownFrameworkReference.RuntimeFrameworkName == "Microsoft.WindowsDesktop.App"
                      && !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
                    {
                        return null;
                    }

                    throw new AssertionFailedException( $"No compatible version of requested runtime framework {knownFrameworkReference.RuntimeFrameworkName} for principal runtime {runtimeFrameworkVersion} is installed. " +
                        $"To solve this error, please make sure that one of following versions in installed on the machine: " + string.Join( ", ", candidateVersions.Where( v => v != null ).Select( v => v!.ToNormalizedString() ) ) );
                }

                // Reaching this line means a directory was found, and version was assigned
                // together with it.
                return new( knownFrameworkReference.RuntimeFrameworkName!, version!, directory );
            }
        }

        /// <summary>
        /// Architecture comes from the TargetProcessorArchitecture property when it parses into the
        /// private enum, otherwise None. The framework comes from TargetFrameworkMoniker, otherwise
        /// from the input assembly's identity, falling back to the native framework. The assembly's
        /// architecture is used only while the architecture is still None.
        /// </summary>
        private void InitializeTargetFramework()
        {
            AssemblyProcessorArchitecture targetProcessorArchiteture;

            if ( this.Project!.TryEvaluateEnum( "{$TargetProcessorArchitecture}", out AssemblyProcessorArchitectureParsable parsedProcessorArchitecture, null ) )
            {
                // The property text None parses to the MSIL value, so an explicit None is treated
                // as MSIL and the assembly's own architecture is not used.
                targetProcessorArchiteture = (AssemblyProcessorArchitecture) parsedProcessorArchitecture;
            }
            else
            {
                targetProcessorArchiteture = AssemblyProcessorArchitecture.None;
            }

            string? frameworkMoniker = this.Project.GetProperty( "TargetFrameworkMoniker" );
            FrameworkName targetFramework;
            if ( !string.IsNullOrEmpty( frameworkMoniker ) )
            {
                try
                {
                    targetFramework = FrameworkNameExtensions.Parse( frameworkMoniker );
                }
                catch ( Exception e )
                {
                    // Rethrown with the moniker text in the message, keeping the parser's
                    // exception as the inner exception.
                    throw new Exception( $"Unable to parse framework name: {frameworkMoniker}", e );
                }
            }
            else
            {
                // Get target framework info from this assembly.
                string path = this.Project.Properties["Input"]!;

                // Reading the identity from the input assembly's path requires that file to exist
                // and be readable.
                IAssemblyIdentity assemblyIdentity = AssemblyIdentityReader.GetAssemblyBindingIdentity( path );
                targetFramework = assemblyIdentity.TargetFramework ?? this.NativePlatform.FrameworkName;

                if ( targetProcessorArchiteture == AssemblyProcessorArchitecture.None )
                {
                    targetProcessorArchiteture = assemblyIdentity.ProcessorArchitecture;
                }
            }

            string? platformMoniker = this.Project.GetProperty( "TargetPlatformMoniker" );
            // The platform moniker is optional; unlike the framework moniker, a parse failure here
            // is not wrapped.
            FrameworkName? platformName = string.IsNullOrEmpty( platformMoniker ) ? null : FrameworkNameExtensions.Parse( platformMoniker );

            this.TargetPlatform = this.PlatformInfoFactory.GetPlatformInfo( targetFramework, platformName, targetProcessorArchiteture );
        }

        /// <summary>
        /// Compares the native and target frameworks with the platform suffix removed and reports
        /// error PS0280, with the target name first and the native name second, when the native
        /// framework cannot consume the target. Example: native net8.0 and target net6.0-windows
        /// compare as net8.0 and net6.0, which are compatible, so nothing is reported.
        /// </summary>
        private void ValidateTargetFramework()
        {
            // Removing the platform means net8.0-windows is treated as net8.0, so OS-specific
            // targets are checked only by framework and version.
            NuGetFramework StripPlatform( NuGetFramework framework )
            {
                if ( string.IsNullOrEmpty( framework.Platform ) )
                {
                    return framework;
                }

                return new NuGetFramework( framework.Framework, framework.Version );
            }

            if ( !DefaultCompatibilityProvider.Instance.IsCompatible(
                 StripPlatform( this.NativePlatform!.NuGetFramework ), StripPlatform( this.TargetPlatform!.NuGetFramework ) ) )
            {
                CoreMessageSource.Instance.Write(
                    this.Project,
                    SeverityType.Error,
                    "PS0280",
                    this.TargetPlatform.FrameworkName.ToString(),
                    this.NativePlatform.FrameworkName.ToString() );
            }
        }

        /// <summary>
        /// Forwards to the shared factory so callers can build platform info for other frameworks
        /// and architectures.
        /// </summary>
        public PlatformInfo GetPlatformInfo( FrameworkName frameworkName, FrameworkName? platformName,
                                             AssemblyProcessorArchitecture processorArchitecture )
        {
            return this.PlatformInfoFactory.GetPlatformInfo( frameworkName, platformName, processorArchitecture );
        }

        /// <summary>
        /// Lists the spellings accepted when parsing TargetProcessorArchitecture, each mapped to an
        /// AssemblyProcessorArchitecture value. None, AnyCpu and MSIL all map to MSIL, and X64 is
        /// an alias of Amd64.
        /// </summary>
        private enum AssemblyProcessorArchitectureParsable
        {
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            None  = AssemblyProcessorArchitecture.MSIL,

            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            AnyCpu = AssemblyProcessorArchitecture.MSIL,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            MSIL = AssemblyProcessorArchitecture.MSIL,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            X86 = AssemblyProcessorArchitecture.X86,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            IA64 = AssemblyProcessorArchitecture.IA64,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            Amd64 = AssemblyProcessorArchitecture.Amd64,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            X64 = Amd64,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            Arm = AssemblyProcessorArchitecture.Arm,
            [SuppressMessage( "Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName" )]
            [Obfuscation( Exclude = true )]
            Arm64 = AssemblyProcessorArchitecture.Arm64,
        }
    }
}
