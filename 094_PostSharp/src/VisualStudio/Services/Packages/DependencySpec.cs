/*
 * Describes a package or assembly that a project needs: an identifier, a minimum and optional
 * maximum version, an optional public key token, the specs it depends on, and how it may be
 * installed. The static fields are predefined specs, and several list earlier ones in their
 * Dependencies. Because static initializers run in textual order, a spec must be declared after
 * every spec it names, or its array would hold null. The Matches overloads check a NuGet package,
 * a package reference, a project assembly reference or another spec against the identifier and
 * lower version bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;
using VSLangProj;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    public class DependencySpec
    {
        /// <summary>
        /// Unlike the package specs, this one carries a public key token, so the assembly-reference
        /// overload of Matches also compares tokens.
        /// </summary>
        public static readonly DependencySpec PostSharpLibrary =
            new DependencySpec("PostSharp", new Version(3, 0), "b13fd38b8f9c99d7", requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec NewPostSharpPackage =
            new DependencySpec("PostSharp", new Version(3, 0), requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec PostSharp4Package =
            new DependencySpec("PostSharp", new Version(4, 0), requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec ExistingPostSharpPackage =
            new DependencySpec("PostSharp", new Version(3, 0), requiresPostSharpTargetsImported: true);

        /// <summary>
        /// A minimum of 1.0 lets almost any referenced version pass the version check, so matching
        /// rests mostly on name and token.
        /// </summary>
        public static readonly DependencySpec PostSharpAnyVersion =
            new DependencySpec("PostSharp", new Version(1, 0), "b13fd38b8f9c99d7",
            requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec NewDiagnosticsPatternsPackage =
            new DependencySpec("PostSharp.Patterns.Diagnostics", new Version(3, 0), dependencies: new[] { NewPostSharpPackage }, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec ExistingDiagnosticsPatternsPackage =
            new DependencySpec("PostSharp.Patterns.Diagnostics", new Version(3, 0), dependencies: new[] { NewPostSharpPackage }, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec CommonPatternsPackage =
            new DependencySpec("PostSharp.Patterns.Common", new Version(4, 0), dependencies: new[] { PostSharp4Package }, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec ModelPatternsPackage =
            new DependencySpec("PostSharp.Patterns.Model", new Version(4, 0), dependencies: new[] { PostSharp4Package, CommonPatternsPackage }, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec ThreadingPatternsPackage =
            new DependencySpec("PostSharp.Patterns.Threading", new Version(4, 0), dependencies: new[] { PostSharp4Package, CommonPatternsPackage }, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec Log4NetPackage =
            new DependencySpec("PostSharp.Patterns.Diagnostics.Log4Net", new Version(3, 0), dependencies: new[] { NewPostSharpPackage }, allowedInstallationMethods: PackageInstallationMethods.NuGet, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec NLogPackage =
            new DependencySpec("PostSharp.Patterns.Diagnostics.NLog", new Version(3, 0), dependencies: new[] { NewPostSharpPackage }, allowedInstallationMethods: PackageInstallationMethods.NuGet, requiresPostSharpTargetsImported: true);

        public static readonly DependencySpec EnterpriseLibraryPackage =
            new DependencySpec("PostSharp.Patterns.Diagnostics.EnterpriseLibrary", new Version(3, 0),
                               dependencies: new[] { NewPostSharpPackage },
                               allowedInstallationMethods: PackageInstallationMethods.NuGet,
                               requiresPostSharpTargetsImported: true);



        /// <summary>
        /// Never null: the constructor puts an empty sequence in place of a null argument.
        /// </summary>
        [Reference]
        public IEnumerable<DependencySpec> Dependencies { get; private set; }

        /// <summary>
        /// Builds a new spec that keeps this spec's name, minimum version and token and sets the
        /// upper bound. The copy has no dependencies, allows all installation methods and requires
        /// the targets import, whatever this spec held.
        /// </summary>
        public DependencySpec WithMaxVersion(Version maxVersion, bool including = false)
        {
            return new DependencySpec(this.Name, this.MinVersion, this.PublicKeyToken, 
                maxVersion: maxVersion, maxVersionIncluded: including, dependencies: null, 
                allowedInstallationMethods: PackageInstallationMethods.All, requiresPostSharpTargetsImported: true);
        }

        public string Name { get; private set; }
        public string PublicKeyToken { get; private set; }
        [Reference]
        public Version MinVersion { get; private set; }
        [Reference]
        public Version MaxVersion { get; private set; }
        /// <summary>
        /// Returns the upper bound with a leading space, ready to append to other text, or an empty
        /// string when there is none. For a maximum of 4.0 and fieldCount 2 it gives " 4.0".
        /// Version.ToString throws if fieldCount is larger than the number of parts the version
        /// defines.
        /// </summary>
        public string FormatMaxVersion(int fieldCount)
        {
            if (MaxVersion != null)
                return " " + MaxVersion.ToString(fieldCount);
            else
                return string.Empty;
        }
        public bool MaxVersionIncluded { get; private set; }
        public PackageInstallationMethods AllowedInstallationMethods { get; private set; }
        public bool RequiresPostSharpTargetsImported { get; private set; }
        public string AssemblyFileName { get; private set; }
        /// <summary>
        /// Only name and minVersion are required. Other arguments fall back to no token, no upper
        /// bound, no dependencies, every installation method and no targets import.
        /// </summary>
        public DependencySpec(string name, Version minVersion, string publicKeyToken = null, Version maxVersion = null, bool maxVersionIncluded = false, IEnumerable<DependencySpec> dependencies = null, PackageInstallationMethods allowedInstallationMethods = PackageInstallationMethods.All, bool requiresPostSharpTargetsImported = false)
        {
            this.Name = name;
            // For example, the name "PostSharp" gives "PostSharp.dll".
            this.AssemblyFileName = name + ".dll";
            this.MinVersion = minVersion;
            this.PublicKeyToken = publicKeyToken;
            this.MaxVersion = maxVersion;
            this.MaxVersionIncluded = maxVersionIncluded;
            this.AllowedInstallationMethods = allowedInstallationMethods;
            this.RequiresPostSharpTargetsImported = requiresPostSharpTargetsImported;
            this.Dependencies = dependencies ?? Enumerable.Empty<DependencySpec>();
        }

        /// <summary>
        /// Only the identifier, compared without case, and the lower bound are checked. A package
        /// at exactly MinVersion passes, and one at 2.9 fails a 3.0 minimum.
        /// </summary>
        internal bool Matches(IPackage package)
        {
            if (!string.Equals(package.Id, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (this.MinVersion != null && package.Version.Version < this.MinVersion)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the same identifier and lower-bound test as the IPackage overload, using the
        /// version held in the package reference.
        /// </summary>
        internal bool Matches(PackageReference package)
        {
            var id = package.Id;
            var version = package.Version.Version;

            if (!string.Equals(id, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (this.MinVersion != null && version < this.MinVersion)
                return false;

            return true;
        }

        /// <summary>
        /// Also compares the public key token, without case, but only when this spec defines one.
        /// </summary>
        internal bool Matches(Reference reference)
        {
            if (!string.Equals(reference.Name, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (this.PublicKeyToken != null &&
                !string.Equals(this.PublicKeyToken, reference.PublicKeyToken, StringComparison.InvariantCultureIgnoreCase))
                return false;

            var version = new Version(reference.MajorVersion, reference.MinorVersion, reference.BuildNumber, reference.RevisionNumber);
            if (this.MinVersion != null && version < this.MinVersion)
                return false;

            return true;
        }

        /// <summary>
        /// The text includes the name, the token and the minimum only. The upper bound,
        /// dependencies and installation methods are left out.
        /// </summary>
        public override string  ToString()
        {
            var sb = new StringBuilder();
            sb.Append(this.Name);
            if (this.PublicKeyToken != null)
                sb.AppendFormat(", PublicKeyToken={0}", this.PublicKeyToken);
            if (this.MinVersion != null)
                sb.AppendFormat(", MinVersion={0}", this.MinVersion);

            return sb.ToString();
        }

        /// <summary>
        /// Compares two specs by name without case. The check fails only when both have a minimum
        /// and the other spec's minimum is lower, so a 4.0 spec rejects a 3.0 spec, while a 3.0
        /// spec accepts a 4.0 one.
        /// </summary>
        internal bool Matches(DependencySpec referenceSpec)
        {
            if (!string.Equals(referenceSpec.Name, this.Name, StringComparison.InvariantCultureIgnoreCase))
                return false;

            if (this.MinVersion != null && referenceSpec.MinVersion != null &&
                referenceSpec.MinVersion < this.MinVersion)
                return false;

            return true;
        }
    }
}
