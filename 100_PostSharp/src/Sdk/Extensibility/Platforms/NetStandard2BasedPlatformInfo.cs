/*
 * Base for platforms whose reference assemblies come from one NuGet reference package named by
 * ReferencePackageName. On first use, InitializeDirectories picks a package version. It takes the
 * highest referenced version whose major and minor match the target framework, or else the highest
 * version found by scanning the package repositories. That version names the type-index directory,
 * and the subclass turns the chosen package folder into the reference-assembly folder through
 * FormatReferenceDirectory. Every query needs platformContext.Packages to be set; when no version
 * is found, the platform reports no reference assemblies.
 */
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Utilities;
using PostSharp.Serialization.Binary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using PostSharp.Platform.Utilities;
using static PostSharp.EarlyTrace;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal abstract class NetStandard2BasedPlatformInfo : PlatformInfo
    {
        private string? typeIndexDirectory;
        private string? referenceDirectory;

        /// <summary>
        /// Once set, the stored results are reused even when no version was found, so the search
        /// runs at most once per instance.
        /// </summary>
        private bool directoriesInitialized;

        /// <inheritdoc />
        public abstract override string ReferencePackageName { get; }

        /// <summary>
        /// Receives the extracted folder of the chosen package version and must return the folder
        /// holding the reference assemblies.
        /// </summary>
        protected abstract string FormatReferenceDirectory( string packageDirectory );

        /// <summary>
        /// Determines whether the platform has a reference or targeting pack.
        /// </summary>
        public sealed override bool HasTargetingPack => false;

        /// <inheritdoc/>
        public sealed override bool SupportsSerialization => true;

        /// <inheritdoc/>
        private protected sealed override int? ValidFrameworkVersionPositions => 2;

        public override bool BinarySerializerUnsafe => true;

        protected NetStandard2BasedPlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName)
            : base(factory, frameworkName, AssemblyProcessorArchitecture.None)
        {
        }

        private protected override bool IsFrameworkCompatible(NuGet.Frameworks.NuGetFramework framework)
        {
            return base.IsFrameworkCompatible(framework) ||
                // Microsoft.Build.Utilities.Core.v10-wpf.11.0.0.nupkg contains it's own version of System.Runtime that is
                // compatible with .NET5 and .NET2
                framework.Framework == NuGet.Frameworks.FrameworkConstants.FrameworkIdentifiers.NetFramework;
        }

        public override bool HasReferenceAssemblies(IPlatformContext platformContext)
        {
            InitializeDirectories(platformContext);
            // Null when no version was found in either the project references or the repositories.
            return referenceDirectory != null;
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories)
        {
            InitializeDirectories(platformContext);

            if (referenceDirectory == null)
            {
                return null;
            }

            return this.GetAssembliesInDirectory(referenceDirectory, this.FrameworkName, true);
        }

        internal override string GetTypeIndexDirectory(IPlatformContext platformContext, BindingContext bindingContext)
        {
            InitializeDirectories(platformContext);

            return typeIndexDirectory!;
        }

        /// <summary>
        /// Parses the project properties and prepares the platform objects.
        /// </summary>
        private void InitializeDirectories(IPlatformContext platformContext)
        {
            // Checked before the once-only flag, so a context without packages throws on every
            // call.
            if (platformContext.Packages == null)
            {
                throw new InvalidOperationException("Cannot search for .NET Standard 2 based reference assemblies" +
                    " when all project references haven't been added to the project.");
            }

            if (!directoriesInitialized)
            {
                directoriesInitialized = true;
            }
            else
            {
                return;
            }

            using (AssemblyBinder?.Activity<NetStandard2BasedPlatformInfo, string>(
                "Initializing directories for platform {0}. ReferencePackage={1}.", this, this.ReferencePackageName))
            {
                Version? bestVersion = null;
                string? bestDirectory = null;

                // versions maps each referenced version of the package to its package information,
                // which includes its extracted directory.
                if (platformContext.Packages.TryGetValue(ReferencePackageName, out var versions))
                {
                    var references = new List<Version>(versions.Keys);

                    AssemblyBinder?.WriteLine("Found the following reference package versions: {0}.", string.Join(", ", references));

                    foreach (var version in references)
                    {
                        // Only major and minor must match the target; the highest such version
                        // wins. Example: target 2.1 with referenced 2.0.0, 2.1.0 and 2.1.3 picks
                        // 2.1.3.
                        if (this.FrameworkName.Version.Major == version.Major && this.FrameworkName.Version.Minor == version.Minor)
                        {
                            if (bestVersion == null || bestVersion < version)
                            {
                                bestVersion = version;
                            }
                        }
                    }

                    if (bestVersion != null)
                    {
                        AssemblyBinder?.WriteLine("The best version is {0}.", bestVersion);
                        bestDirectory = versions[bestVersion].PackageDirectory;
                    }
                    else
                    {
                        AssemblyBinder?.WriteLine("No suitable version.");
                    }
                }
                else
                {
                    AssemblyBinder?.WriteLine("The reference package was not found in project references.");
                }

                if (bestVersion == null)
                {
                    // The package was not referenced, we can have it by other means.
                    // Possibilities are:
                    //    1. implicit reference to the .NET Standard implementation,
                    //    2. an implicit reference to another package that depends on the .NET Standard implementation.

                    using (AssemblyBinder?.Activity("Looking in the repository for a referenced package that was not referenced by the project"))
                    {
                        // Keeps the highest version across all repositories. The comparison is
                        // strict, so an equal version found later does not replace the directory
                        // found first.
                        foreach (var candidate in GetPackageDirectories(platformContext))
                        {
                            if (bestVersion == null || bestVersion < candidate.Item2)
                            {
                                AssemblyBinder?.WriteLine($"Taking version {candidate.Item2}.");
                                bestVersion = candidate.Item2;
                                bestDirectory = candidate.Item1;
                            }
                        }
                    }
                }

                if (bestVersion != null)
                {
                    // Example: identifier .NETStandard with best version 2.0.3 gives
                    // '.NETStandard,Version=v2.0.3'.
                    typeIndexDirectory = new FrameworkName(this.FrameworkName.Identifier, bestVersion).ToString();
                    // bestDirectory is assigned together with bestVersion in both search branches.
                    referenceDirectory = FormatReferenceDirectory(bestDirectory!);

                    AssemblyBinder?.WriteLine("TypeIndexDirectory={0}, ReferenceDirectory={1}.", typeIndexDirectory, referenceDirectory);
                }
                else
                {
                    AssemblyBinder?.WriteLine($"The reference package was not found.");
                }
            }
        }

        private IEnumerable<Tuple<string, Version>> GetPackageDirectories(IPlatformContext platformContext)
        {
            if (platformContext.RepositoryDirectories == null)
            {
                throw new InvalidOperationException("Cannot search for .NET Standard 2 based reference assemblies" +
                    " when all project references haven't been added to the project.");
            }

            // Example: a Version of 2.0 gives the pattern '2.0.*'.
            string versionSearchPattern = Version.ToString(2) + ".*";

            foreach (var repositoryDirectory in platformContext.RepositoryDirectories)
            {
                // Probes the lower-case NuGet global-packages layout <repository>/<id>/<version>.
                var nugetOrgDirectory = Path.Combine(repositoryDirectory, ReferencePackageName.ToLowerInvariant());

                if (Directory.Exists(nugetOrgDirectory))
                {
                    var directories = Directory.GetDirectories(nugetOrgDirectory, versionSearchPattern);

                    foreach (var directory in directories)
                    {
                        var directoryName = Path.GetFileName(directory);

                        // Folder names that NuGetVersion cannot parse are skipped.
                        if (NuGetVersion.TryParse(directoryName, out var version))
                        {
                            // version.Version keeps only the numeric part, dropping any prerelease
                            // label.
                            yield return new Tuple<string, Version>(directory, version.Version);
                        }
                    }
                }

                // Also probes the flat layout <repository>/<id>.<version>, e.g.
                // microsoft.netcore.app.2.0.3.
                var directories2 = Directory.GetDirectories(repositoryDirectory, ReferencePackageName + "." + versionSearchPattern);

                foreach (var directory in directories2)
                {
                    var directoryName = Path.GetFileName(directory);
                    // Removes the id and its trailing dot: microsoft.netcore.app.2.0.3 leaves
                    // 2.0.3.
                    var version2 = directoryName.Substring(ReferencePackageName.Length + 1);

                    if (NuGetVersion.TryParse(version2, out var version))
                    {
                        yield return new Tuple<string, Version>(directory, version.Version);
                    }
                }
            }
        }

        protected override string ToStringCore()
        {
            // TypeIndex shows 'unknown' until InitializeDirectories has found a version.
            return $"{base.ToStringCore()}, TypeIndex={typeIndexDirectory ?? "unknown"}";

        }
    }
}
