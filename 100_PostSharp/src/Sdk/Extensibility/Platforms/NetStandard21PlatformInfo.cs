/*
 * Models a .NET Standard 2.1 platform whose reference assemblies come from a targeting pack that
 * is located lazily and cached. Initialize finds the known framework reference for
 * NETStandard.Library that matches this platform's NuGet framework, then asks the platform context
 * for its targeting pack. The type index directory and reference assembly queries each call
 * Initialize first, so the platform context must already know its framework references. A missing
 * pack is fatal only when the project references NETStandard.Library explicitly; otherwise the
 * platform simply has no reference assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal sealed class NetStandard21PlatformInfo : NetStandard21BasedPlatformInfo
    {
        private const string implicitFrameworkReference = "NETStandard.Library";

        /// <summary>
        /// Set before the lookup, so once the precondition check passes, later calls return at once
        /// even if the lookup threw.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Stays null when the pack is not installed. ReferencePackageName and ToStringCore read it
        /// without calling Initialize, so they also show null or none before initialization.
        /// </summary>
        private TargetingPackInfo targetingPack;

        public override string ReferencePackageName => targetingPack?.PackageName;

        public NetStandard21PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName)
            : base(factory, frameworkName)
        {
        }

        public override void Initialize(IPlatformContext platformContext)
        {
            if (initialized)
            {
                return;
            }

            using var activity = EarlyTrace.AssemblyBinder
                                        ?.Activity($"Initializing platform {FrameworkName}.");
            // Precondition: the known framework references must be loaded before this platform can
            // be resolved.
            if (platformContext.KnownFrameworkReferences == null)
            {
                throw new InvalidOperationException(
                    "Cannot search for .NET Standard 2.1 based framework before the platform context is initialized.");
            }

            initialized = true;

            // Matches on both id and target framework; if several entries match, the first one
            // wins.
            var matchingKnownFrameworkReference = platformContext.KnownFrameworkReferences
                                      .Where(x => x.Id == implicitFrameworkReference && x.TargetFramework == NuGetFramework)
                                      .FirstOrDefault();

            if (matchingKnownFrameworkReference == null)
            {
                throw new AssertionFailedException($"Could not find known framework reference for {FrameworkName}.");
            }

            targetingPack = platformContext.GetTargetingPack(matchingKnownFrameworkReference);
            if (targetingPack == null)
            {
                // An explicit NETStandard.Library reference means the pack is required, so its
                // absence is reported as an error instead of a trace.
                if (platformContext.FrameworkReferences.Any(x => x.Id == implicitFrameworkReference))
                {
                    throw new AssertionFailedException(
                        PlatformContext.FormatTargetingPackNotInstalledMessage(
                            platformContext,
                            matchingKnownFrameworkReference));
                }

                EarlyTrace.AssemblyBinder?.WriteLine(
                    "The targeting pack {0}, version={1} is not installed, so {2} has no reference assemblies.",
                    matchingKnownFrameworkReference.TargetingPackName,
                    matchingKnownFrameworkReference.TargetingPackVersion,
                    FrameworkName);
            }
        }

        internal override string GetTypeIndexDirectory(IPlatformContext platformContext, BindingContext bindingContext)
        {
            this.Initialize(platformContext);

            if (bindingContext != BindingContext.RuntimeType)
            {
                // Drops any profile, so identifier ".NETStandard" and version 2.1 give
                // ".NETStandard,Version=v2.1".
                return new FrameworkName(this.FrameworkName.Identifier, this.FrameworkName.Version).ToString();
            }
            else
            {
                // This platform only supplies reference assemblies, so it cannot bind types at run
                // time.
                throw new AssertionFailedException($"{this.FrameworkName} cannot be used in runtime context.");
            }
        }

        public override bool HasReferenceAssemblies(IPlatformContext platformContext)
        {
            Initialize(platformContext);

            return targetingPack != null;
        }

        private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string> sdkReferenceDirectories)
        {
            Initialize(platformContext);

            if (targetingPack != null)
            {
                return GetAssembliesInDirectory(targetingPack.GetAssemblyFolder(), FrameworkName, true);
            }
            else
            {
                // With no pack installed, no references are returned, which is consistent with
                // HasReferenceAssemblies returning false.
                return Enumerable.Empty<FrameworkProjectReference>();
            }
        }

        protected override string ToStringCore()
        {
            if (targetingPack == null)
            {
                return $"{base.ToStringCore()}, TargetingPack=none";
            }
            else
            {
                return $"{base.ToStringCore()}, TargetingPack={targetingPack.PackageName},version={targetingPack.PackageVersion}";
            }
        }
    }
}
