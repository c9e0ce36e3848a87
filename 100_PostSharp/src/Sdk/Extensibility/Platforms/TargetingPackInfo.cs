using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Platform.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    /// <summary>
    /// Provides information about a <strong>targeting pack</strong> i.e. a NuGet package containing reference
    /// assemblies and an SDK definition file for a particular SDK.
    /// </summary>
    public sealed class TargetingPackInfo : IEquatable<TargetingPackInfo>
    {
        /// <summary>
        /// Gets the identifier of the targeting pack.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets the package name of this targeting pack.
        /// </summary>
        public string PackageName { get; }

        /// <summary>
        /// Gets the package version of this targeting pack.
        /// </summary>
        public NuGetVersion PackageVersion { get; }

        /// <summary>
        /// Gets the extracted directory of this targeting pack's package.
        /// </summary>
        public string PackageDirectory { get; }

        /// <summary>
        /// Gets a profile defined by this targeting pack, if any.
        /// </summary>
        public string? Profile { get; }

        /// <summary>
        /// Gets the .NET Standard version implicitly referenced by the targeting pack.
        /// </summary>
        public NuGetFramework TargetFramework { get; }

        internal TargetingPackInfo(
            string id, 
            string packageName, 
            NuGetVersion packageVersion,
            string packageDirectory,
            string? profile,
            NuGetFramework targetFramework)
        {
            this.Id = id;
            this.PackageName = packageName;
            this.PackageVersion = packageVersion;
            this.PackageDirectory = packageDirectory;
            this.Profile = profile;
            this.TargetFramework = targetFramework;
        }

        /// <summary>
        /// Gets the directory where assembly references are stored.
        /// </summary>
        public string? GetAssemblyFolder()
        {
            var refFolder = Path.Combine(this.PackageDirectory, "ref");

            if (!Directory.Exists(refFolder))
            {
                return null;
            }

            var folder = Path.Combine(refFolder, TargetFramework.GetShortFolderName());

            if (!Directory.Exists(folder))
            {
                foreach (var framework in Directory.GetDirectories(refFolder))
                {
                    var parsedFramework = NuGetFramework.ParseFolder(Path.GetFileName(framework));

                    if (parsedFramework == this.TargetFramework)
                    {
                        return framework;
                    }
                }
            }

            return folder;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            return this.Equals(obj as TargetingPackInfo);
        }

        /// <inheritdoc />
        public bool Equals(TargetingPackInfo? other)
        {
            return other != null 
                && StringComparer.OrdinalIgnoreCase.Equals(this.Id, other.Id)
                && StringComparer.OrdinalIgnoreCase.Equals(this.PackageName, other.PackageName)
                && EqualityComparer<NuGetVersion>.Default.Equals(this.PackageVersion, other.PackageVersion)
                && StringComparer.OrdinalIgnoreCase.Equals(this.PackageDirectory, other.PackageDirectory)
                && StringComparer.OrdinalIgnoreCase.Equals(this.Profile, other.Profile)
                && EqualityComparer<NuGetFramework>.Default.Equals(this.TargetFramework, other.TargetFramework);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var hashCode = -1051775659;
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id);
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(this.PackageName);
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetVersion>.Default.GetHashCode(this.PackageVersion);
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(this.PackageDirectory);
            hashCode = hashCode * -1521134295 + (this.Profile == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(this.Profile));
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetFramework>.Default.GetHashCode(this.TargetFramework);
            return hashCode;
        }
    }
}
