using NuGet.Frameworks;
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Platform;
using PostSharp.Sdk.Extensibility.Platforms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// A description of a NuGet .NET reference pack.
    /// </summary>
    public class ReferencePackInfo : IEquatable<ReferencePackInfo>
    {
        /// <summary>
        /// Pack identifier, taken from the segment just below packs, e.g. Foo.Ref.
        /// </summary>
        public string Name { get; }

        public NuGet.Versioning.NuGetVersion Version { get; }

        public NuGetFramework TargetFramework { get; }

        /// <summary>
        /// Directory that holds the referenced file, which is the framework folder such as net7.0.
        /// </summary>
        public string ReferenceDirectory { get; }

        public string RepositoryDirectory { get; }

        internal ReferencePackInfo(string name, NuGet.Versioning.NuGetVersion version, NuGetFramework targetFramework, string referenceDirectory, string packRepositoryDirectory)
        {
            this.Name = name;
            this.Version = version;
            this.TargetFramework = targetFramework;
            this.ReferenceDirectory = referenceDirectory;
            this.RepositoryDirectory = packRepositoryDirectory;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ReferencePackInfo);
        }

        /// <summary>
        /// Equal only when all five properties match; names and directories use ordinal,
        /// case-sensitive string equality, so paths that differ only in letter case count as
        /// different packs.
        /// </summary>
        public bool Equals(ReferencePackInfo other) =>
            other != null &&
            this.Name == other.Name &&
            EqualityComparer<NuGet.Versioning.NuGetVersion>.Default.Equals(this.Version, other.Version) &&
            EqualityComparer<NuGetFramework>.Default.Equals(this.TargetFramework, other.TargetFramework) &&
            this.ReferenceDirectory == other.ReferenceDirectory &&
            this.RepositoryDirectory == other.RepositoryDirectory;

        public override int GetHashCode()
        {
            // Mixes the same five properties that Equals compares, so equal instances get equal
            // hashes; null strings hash through the default comparer without throwing.
            var hashCode = -1940275666;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGet.Versioning.NuGetVersion>.Default.GetHashCode(this.Version);
            hashCode = hashCode * -1521134295 + EqualityComparer<NuGetFramework>.Default.GetHashCode(this.TargetFramework);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.ReferenceDirectory);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.RepositoryDirectory);
            return hashCode;
        }

        public override string ToString()
        {
            // Doubled braces print literal braces, e.g. {ReferencePack Foo.Ref, ver=7.0.0,
            // tfm=net7.0, dir=.../ref/net7.0}; the packs directory is not shown.
            return $"{{ReferencePack {this.Name}, ver={this.Version}, tfm={this.TargetFramework.GetShortFolderName()}, dir={this.ReferenceDirectory}}}";
        }
    }

    /// <summary>
    /// A project reference to a reference pack.
    /// </summary>
    public class ReferencePackProjectReference : ProjectReference
    {
        private readonly PlatformInfoFactory platformInfoFactory;

        public ReferencePackInfo ReferencePack { get; }

        private ReferencePackProjectReference(ReferencePackInfo referencePack, string referencePath, PlatformInfo nativeFramework, PlatformInfoFactory platformInfoFactory) : base(referencePath, nativeFramework)
        {
            this.ReferencePack = referencePack;
            this.platformInfoFactory = platformInfoFactory;
        }

        private protected override FrameworkName GetFrameworkNameNotMapped(string path, BindingContext context)
        {
            // Only the final segment is parsed, so a path ending in .../ref/net7.0 gives net7.0,
            // which maps to .NETCoreApp 7.0; a folder that NuGet reports as unsupported yields
            // null.
            var segments = path.Split(Path.DirectorySeparatorChar);
            var framework = segments[segments.Length - 1];
            NuGetFramework nugetFramework = NuGetFramework.ParseFolder(framework);

            if (!nugetFramework.IsUnsupported)
            {
                return nugetFramework.ToFrameworkName();
            }
            return null;
        }

        /// <summary>
        /// Reference packs don't appear to have versions (e.g. *.Runtime.Win-arm64 version "7.0.0").
        /// </summary>
        private protected override IAssemblyIdentity GetAssemblyIdentity()
        {
            return null;
        }

        /// <summary>
        /// Tries to create a reference pack project reference from a path located under the <c>dotnet/packs</c> directory.
        /// </summary>
        /// <param name="platformInfoFactory">Factory in which we should register platforminfo's.</param>
        /// <param name="referencePath">Path to the project reference.</param>
        /// <param name="nativeFramework">Current native framework.</param>
        /// <returns>
        /// null if it's not path to a reference pack,
        /// ReferencePackProjectReference otherwise.
        /// Note that we don't check existence of target directory 
        /// </returns>
        internal static ReferencePackProjectReference? TryCreateReferencePackProjectReference(PlatformInfoFactory platformInfoFactory, string referencePath, PlatformInfo nativeFramework)
        {
            // The trace activity covers the whole attempt; when the binder trace is off the
            // expression is null, which a using statement accepts and then skips disposing.
            using (CoreTrace.AssemblyBinder?.Activity("Attempting to create a ReferencePackProjectReference for {0}.", referencePath))
            {
                var fileSystem = SystemServiceLocator.GetService<IFileSystemService>(throwIfNotFound: true);
                // Making the path absolute first lets the fixed offsets below be counted from the
                // end of a complete path, even when a relative path was passed.
                string referencePathAbsolute = Path.GetFullPath(referencePath);
                var segments = referencePathAbsolute.Split(Path.DirectorySeparatorChar);

                // Expected layout counted from the end, e.g.
                // /usr/share/dotnet/packs/Foo.Ref/7.0.0/ref/net7.0/System.Runtime.dll: -7 dotnet,
                // -6 packs (both case-insensitive), -5 name, -4 version, -3 not checked, -2
                // framework folder, -1 the file. Anything shorter or rooted elsewhere is not a
                // reference pack.
                if (segments.Length < 7 ||
                    !segments[segments.Length - 7].Equals("dotnet", StringComparison.OrdinalIgnoreCase) ||
                    !segments[segments.Length - 6].Equals("packs", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                var name = segments[segments.Length - 5];

                string? tfmSegment = segments[segments.Length - 2];

                NuGet.Versioning.NuGetVersion version;
                NuGetFramework? targetFramework;
                // Parse throws on a segment that is not a valid NuGet version, so a path that
                // passes the layout check but has a bad version ends in an exception rather than
                // null.
                version = NuGet.Versioning.NuGetVersion.Parse(segments[segments.Length - 4]);

                targetFramework = NuGet.Frameworks.NuGetFramework.ParseFolder(tfmSegment);
                var referenceDirectory = Path.GetDirectoryName(referencePathAbsolute);

                var packbase = referencePathAbsolute;
                // Five parent steps from the file go net7.0, ref, 7.0.0, Foo.Ref and then packs,
                // which becomes the repository directory.
                for (int i = 0; i < 5; i++)
                {
                    packbase = Path.GetDirectoryName(packbase);
                }

                var referencePack = new ReferencePackInfo(name, version, targetFramework, referenceDirectory, packbase);
                return new ReferencePackProjectReference(referencePack, referencePath, nativeFramework,platformInfoFactory);
            }
        }
    }
}
