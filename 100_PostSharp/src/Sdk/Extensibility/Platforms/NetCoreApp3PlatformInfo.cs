/*
 * Works out which reference assemblies and runtime assemblies a .NET Core 3-style platform
 * exposes, and where its type index lives. Initialize runs once per instance. It builds the
 * targeting-pack list and a hash of their names and versions. Only when the context's native
 * platform is also of this type does it also build the runtime framework list and a hash of their
 * ids and versions. The public queries call Initialize first, except GetRuntimeAssembly, which
 * throws until the runtime frameworks exist. Each type index directory joins the framework name
 * with one of the two hashes, so changing packs or runtimes selects a different directory.
 */
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Utilities;
using PostSharp.Platform.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NuGet.Frameworks;
using PostSharp.Extensibility.BuildTimeLogging;
using static PostSharp.EarlyTrace;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class NetCoreApp3PlatformInfo : NetStandard21BasedPlatformInfo
    {
        /// <summary>
        /// Framework reference id whose presence in the project turns on targeting-pack resolution.
        /// </summary>
        private const string principalFrameworkReferenceName = "Microsoft.NETCore.App";
        /// <summary>
        /// Runtime framework id already covered by the implicit runtime, so it is skipped when
        /// collecting extra runtime frameworks.
        /// </summary>
        private const string principalRuntimeFrameworkName = "Microsoft.NETCore.App";
        /// <summary>
        /// String form of the framework name without profile, for example
        /// ".NETCoreApp,Version=v3.1", used as the root of every type index path.
        /// </summary>
        private string? typeIndexBaseDirectory;
        /// <summary>
        /// Set only after the precondition check passes, so later Initialize calls return at once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Hash over the sorted runtime framework ids and versions; names the "Rte" type index
        /// folder.
        /// </summary>
        private string? runtimeFrameworksId;
        /// <summary>
        /// Hash over targeting pack names and versions; names the "Ref" and other type index
        /// folders.
        /// </summary>
        private string? targetingPacksId;
        private IReadOnlyCollection<TargetingPackInfo>? targetingPacks;
        private RuntimeFrameworkInfo? implicitRuntimeFramework;
        private IReadOnlyCollection<RuntimeFrameworkInfo>? runtimeFrameworks;

        public override string ReferencePackageName => principalFrameworkReferenceName;

        public NetCoreApp3PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName) 
            : base(factory, frameworkName)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="NetCoreApp3PlatformInfo"/>.
        /// </summary>
        protected NetCoreApp3PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName, FrameworkName platform)
            : base(factory, frameworkName, platform)
        {
        }

        public override void Initialize(IPlatformContext platformContext)
        {
            // The precondition is checked before the flag is set, so a call made too early throws
            // and can be repeated once the context is ready.
            if (initialized) return;
            if (platformContext.KnownFrameworkReferences == null)
            {
                throw new InvalidOperationException("Cannot search for .NET Core 3.0 based framework" +
                    " before the platform context is initialized.");
            }
            initialized = true;
            InitializeTargetingPacks(platformContext);
            // Runtime frameworks are read from the directory of the runtime that is running the
            // build, so they are resolved only when that native platform is of this type.
            if (platformContext.NativePlatform is NetCoreApp3PlatformInfo nativePlatform)
            {
                InitializeRuntimeFrameworks(platformContext);
            }
        }

        /// <summary>
        /// Collects one targeting pack per project framework reference known for this framework,
        /// logs each pack, and derives the packs id and the type index base directory.
        /// </summary>
        protected virtual void InitializeTargetingPacks( IPlatformContext platformContext)
        {
            using var _ = AssemblyBinder?.Activity<NetCoreApp3PlatformInfo, string>(
                "Initializing targeting packs for platform {0}.", this, this.ReferencePackageName);

            // We don't have this dependency, no reference assemblies.
            if (!platformContext.FrameworkReferences.Any(x => x.Id == principalFrameworkReferenceName))
            {
                // With no principal reference, the id is the hash of an empty string and
                // targetingPacks stays null, so HasReferenceAssemblies returns false.
                targetingPacksId = HashHelper.GetStringHash(string.Empty);
                typeIndexBaseDirectory = new FrameworkName(this.FrameworkName.Identifier, this.FrameworkName.Version).ToString();
                return;
            }

            bool first = true;

            var packsIdBuilder = new StringBuilder();

            var packs = new List<TargetingPackInfo>();

            foreach (var allReferencedFramework in platformContext.FrameworkReferences)
            {
                KnownFrameworkReferenceInfo? knownFramework = platformContext.GetKnownFrameworkReference(allReferencedFramework, this.NuGetFramework);
                if (knownFramework == null)
                {
                    // References with no known entry for this framework are skipped silently.
                    continue;
                }

                var targetingPack = platformContext.GetTargetingPack( knownFramework);
                if (targetingPack == null)
                {
                    // A known reference whose targeting pack is not installed stops the build
                    // instead of being skipped.
                    throw new AssertionFailedException(PlatformContext.FormatTargetingPackNotInstalledMessage( platformContext, knownFramework));
                }

                packs.Add(targetingPack);

                AssemblyBinder?.WriteLine($"Targeting pack: Id={targetingPack.Id}, PackageName={targetingPack.PackageName}, Version={targetingPack.PackageVersion}, TargetFramework={targetingPack.TargetFramework}.");

                // Joins entries with ';', e.g. packs A 1.0.0 then B 2.0.0 give "A,1.0.0;B,2.0.0".
                // Order follows the project references and is not sorted.
                if (!first)
                {
                    packsIdBuilder.Append(';');
                }
                else
                {
                    first = false;
                }

                packsIdBuilder.Append($"{targetingPack.PackageName},{targetingPack.PackageVersion}");
            }

            targetingPacksId = HashHelper.GetStringHash(packsIdBuilder.ToString());

            typeIndexBaseDirectory = new FrameworkName(this.FrameworkName.Identifier, this.FrameworkName.Version).ToString();

            targetingPacks = new System.Collections.ObjectModel.ReadOnlyCollection<TargetingPackInfo>(packs);

            AssemblyBinder?.WriteLine($"TypeIndexBaseDirectory={typeIndexBaseDirectory}, PacksId={targetingPacksId}.");
        }

        protected virtual void InitializeRuntimeFrameworks(IPlatformContext platformContext)
        {
            using var _Activity = AssemblyBinder?.Activity($"Initializing runtime stores for platform {FrameworkName}.");

            // Trailing separators are trimmed because Path.GetFileName returns an empty string for
            // a path ending in one. For example ".../Microsoft.NETCore.App/3.1.0/" gives version
            // "3.1.0" and parent name "Microsoft.NETCore.App".
            string runtimeDirectory =
                Path.GetFullPath(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string runtimeVersion = Path.GetFileName(runtimeDirectory);
            string implicitRuntimeName = Path.GetFileName(Path.GetDirectoryName(runtimeDirectory))!;

            // Checks that the implicit runtime framework is .NET Core.
            if (!implicitRuntimeName.Equals("Microsoft.NETCore.App", StringComparison.OrdinalIgnoreCase))
            {
                // Any host runtime other than .NET Core is rejected.
                throw new AssertionFailedException($"Encountered unknown implicit runtime framework {implicitRuntimeName},version={runtimeVersion}.");
            }

            // The version of the build-time principal runtime.
            var buildTimePrincipalVersion = NuGetVersion.Parse(runtimeVersion);

            // The collection of runtime frameworks.
            var runtimeFrameworks = new List<RuntimeFrameworkInfo>();

            // The implicit is the first one.
            this.implicitRuntimeFramework = new RuntimeFrameworkInfo(implicitRuntimeName, buildTimePrincipalVersion, runtimeDirectory);
            // The implicit runtime is always first; GetRuntimeAssembly uses it to break ties
            // between candidates.
            runtimeFrameworks.Add(this.implicitRuntimeFramework);

            // Check whether there is any known framework reference other than the principal runtime.
            if ( platformContext.FrameworkReferences.Any( x => x.Id != principalRuntimeFrameworkName))
            {
                // Find other frameworks.

                foreach (var projectFrameworkReference in platformContext.FrameworkReferences)
                {
                    if (projectFrameworkReference.Id == principalRuntimeFrameworkName)
                    {
                        // We already know it.
                        continue;
                    }

                    var runtimeFramework = platformContext.GetKnownFrameworkReference(projectFrameworkReference, NuGetFramework);

                    if (runtimeFramework != null)
                    {
                        // Other shared frameworks are resolved against the build-time runtime
                        // version; references that resolve to nothing are dropped without error.
                        var result = platformContext.GetRuntimeFramework(runtimeFramework, buildTimePrincipalVersion);

                        if (result != null)
                        {
                            runtimeFrameworks.Add(result);
                        }
                    }
                }
            }

            this.runtimeFrameworks = new System.Collections.ObjectModel.ReadOnlyCollection<RuntimeFrameworkInfo>(runtimeFrameworks);

            // Compute the signature of frameworks.
            var idBuilder = new StringBuilder();
            var first = true;
            // Sorting by (Id, Version) makes the hash independent of the order of the project's
            // framework references.
            foreach (var f in this.runtimeFrameworks.OrderBy( x => (x.Id, x.Version)))
            {
                if (!first)
                {
                    idBuilder.Append(';');
                }
                else
                {
                    first = false;
                }

                idBuilder.Append($"{f.Id},{f.Version}");
            }

            runtimeFrameworksId = HashHelper.GetStringHash(idBuilder.ToString());
        }

        /// <inheritdoc />
        public override bool HasReferenceAssemblies(IPlatformContext platformContext)
        {
            this.Initialize(platformContext);

            // A null list makes the comparison false, so a missing pack list reads as no reference
            // assemblies.
            return this.targetingPacks?.Count > 0;
        }

        /// <inheritdoc />
        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories)
        {
            this.Initialize(platformContext);

            // Returns null when there are no packs. When packs exist but none has an assembly
            // folder, it returns an empty list instead.
            if (this.targetingPacks?.Count > 0)
            {
                List<FrameworkProjectReference> assemblies = new List<FrameworkProjectReference>();
                foreach (var targetingPack in this.targetingPacks)
                {
                    var assemblyFolder = targetingPack.GetAssemblyFolder();
                    if (assemblyFolder != null)
                    {
                        assemblies.AddRange(this.GetAssembliesInDirectory(assemblyFolder, null, true));
                    }
                }

                return assemblies;
            }
            else
            {
                return null;
            }
        }

        internal override IEnumerable<FrameworkProjectReference> GetRuntimeAssemblies(IPlatformContext platformContext)
        {
            using (AssemblyBinder?.Activity($"Getting runtime assemblies for {this.FrameworkName}."))
            {
                this.Initialize(platformContext);

                List<FrameworkProjectReference> assemblies = new List<FrameworkProjectReference>();
                // Frameworks are read in stored order, the implicit runtime first.
                foreach (var runtimeFramework in this.runtimeFrameworks!)
                {
                    AssemblyBinder?.WriteLine($"Using runtime assemblies from \"{runtimeFramework.Directory}\".");
                    assemblies.AddRange(this.GetAssembliesInDirectory(runtimeFramework.Directory, null, false));
                }

                return assemblies;
            }
        }

        internal override IEnumerable<IAssemblyBindingPolicy> GetBindingPolicies(
            IPlatformContext platformContext, BindingContext bindingContext)
        {
            // Only the compilation context gets a binding policy; every other context yields an
            // empty sequence.
            if (bindingContext == BindingContext.Compilation)
            {
                yield return new NetCoreAppRuntimeAssemblyBindingPolicy(this.FrameworkName);
            }
        }

        internal override string GetTypeIndexDirectory(IPlatformContext platformContext, BindingContext bindingContext)
        {
            this.Initialize(platformContext);

            // Compilation maps to "<base>/Rte/<runtime hash>", e.g.
            // ".NETCoreApp,Version=v3.1/Rte/<hash>". Reflection maps to "Ref" with the packs hash.
            // Any other context uses its enum name as the folder, also with the packs hash.
            if (bindingContext == BindingContext.Compilation)
            {
                return Path.Combine(typeIndexBaseDirectory!, "Rte", runtimeFrameworksId!);
            }
            else if (bindingContext == BindingContext.Reflection)
            {
                return Path.Combine(typeIndexBaseDirectory!, "Ref", targetingPacksId!);
            }
            else
            {
                return Path.Combine(typeIndexBaseDirectory!, bindingContext.ToString(), targetingPacksId!);
            }
        }

        internal override IAssemblyIdentity? GetRuntimeAssembly(IAssemblyName assemblyName)
        {
            if (this.runtimeFrameworks == null)
            {
                throw new InvalidOperationException("Can't get runtime assemblies before all project references are initialized.");
            }


            // Every runtime framework directory is probed, so one assembly name can match in
            // several frameworks.
            List<(RuntimeFrameworkInfo Framework, IAssemblyIdentity Identity)> candidates = new();
            foreach (var runtimeFramework in this.runtimeFrameworks)
            {
                if (NetCoreAppRuntimeAssembliesHelper.TryGetRuntimeAssemblyLocation(runtimeFramework.Directory, assemblyName, out var candidate))
                {
                    AssemblyBinder?.WriteLine($"Found candidate assembly in {runtimeFramework}: {candidate}");
                    candidates.Add((runtimeFramework, candidate));
                }
            }

            // A single match is returned whichever framework holds it.
            if (candidates.Count == 1)
            {
                return candidates[0].Identity;
            }
            else if (candidates.Count > 1)
            {
                // When several frameworks hold the assembly, the first one that is not the
                // implicit runtime wins, so an added shared framework takes precedence over the
                // base runtime's copy.
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Framework != this.implicitRuntimeFramework)
                    {
                        return candidates[i].Identity;
                    }
                }

                // Reached only if every candidate belongs to the implicit runtime framework.
                throw new AssertionFailedException("Unable to decide which candidate assembly is the correct one.");
            }
            else
            {
                // Null tells the caller that no runtime framework contains the assembly.
                return null;
            }
        }

        protected override string ToStringCore()
        {
            // Before Initialize, the base directory shows "unknown" and both hashes are empty in
            // the text.
            return $"{base.ToStringCore()}, TypeIndexBase={typeIndexBaseDirectory ?? "unknown"}, TargetingPacksId={targetingPacksId}, RuntimeFrameworksId={runtimeFrameworksId}";
        }
    }
}
