/*
 * Exposes platform information for a project: native and target platforms, SDK and package
 * locations, known framework references and Windows SDK versions, plus lookups that resolve
 * targeting packs and runtime frameworks for a NuGet target framework.
 */
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Binding;
using NuGet.Versioning;
using NuGet.Frameworks;

namespace PostSharp.Sdk.Extensibility
{
    public interface IPlatformContext
    {
        IProject Project { get; }

        PlatformInfo NativePlatform { get; }

        PlatformInfo TargetPlatform { get; }

        PackageInfoFactory PackageInfoFactory { get; }

        PlatformInfoFactory PlatformInfoFactory { get; }

        SdkAssemblyRepository SdkAssemblyRepository { get; }

        string NetCoreRoot { get; }

        string NetCoreTargetingPacksRoot { get; }

        IReadOnlyCollection<string> RepositoryDirectories { get; }

        /// <summary>
        /// Two-level lookup: a string key, then a Version, yields a PackageInfo.
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyDictionary<Version, PackageInfo>> Packages { get; }

        IReadOnlyCollection<KnownFrameworkReferenceInfo> KnownFrameworkReferences { get; }

        IReadOnlyCollection<WindowsSdkVersionInfo> WindowsSdkVersions { get; }

        IReadOnlyCollection<FrameworkReferenceInfo> FrameworkReferences { get; }

        /// <summary>
        /// Two GetTargetingPack overloads: one from an explicit name, version and framework, the
        /// other from a known framework reference.
        /// </summary>
        TargetingPackInfo GetTargetingPack(string targetingPackName, NuGetVersion targetingPackVersion, NuGetFramework targetFramework);

        KnownFrameworkReferenceInfo GetKnownFrameworkReference(FrameworkReferenceInfo frameworkReference, NuGetFramework targetFramework);

        WindowsSdkVersionInfo GetWindowsSdkInfo(NuGetFramework targetFramework);

        TargetingPackInfo GetTargetingPack(KnownFrameworkReferenceInfo knownFrameworkReference);

        /// <summary>
        /// Takes a runtime version in addition to the known framework reference.
        /// </summary>
        RuntimeFrameworkInfo GetRuntimeFramework(KnownFrameworkReferenceInfo knownFrameworkReference, NuGetVersion runtimeFrameworkVersion);
    }
}
