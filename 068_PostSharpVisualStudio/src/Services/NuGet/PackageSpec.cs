/*
 * Adds a PackageCompatibilitySet to a dependency spec. It also provides named NuGet package specs,
 * each pairing a package id and minimum version with the compatibility set that applies to it.
 * Name and version matching comes unchanged from DependencySpec.
 */
using System;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.NuGet
{
    [Immutable]
    public partial class PackageSpec : DependencySpec
    {
        public static readonly PackageSpec PostSharp30Package = new PackageSpec("PostSharp", new Version(3, 0), PackageCompatibilitySet.CorePackage);
        public static readonly PackageSpec Diagnostics30Package = new PackageSpec("PostSharp.Patterns.Diagnostics", new Version(3, 0), PackageCompatibilitySet.DiagnosticsPackage);
        public static readonly PackageSpec Threading30Package = new PackageSpec("PostSharp.Patterns.Threading", new Version(3, 0), PackageCompatibilitySet.ThreadingPackage);
        /// <summary>
        /// Has the same id and minimum version as Threading30Package, so only the Compatibility set
        /// tells these two entries apart.
        /// </summary>
        public static readonly PackageSpec DeadlockDetectionPackage = new PackageSpec("PostSharp.Patterns.Threading", new Version(3, 0), PackageCompatibilitySet.DeadlockDetectionPackage);
        public static readonly PackageSpec Threading40Package = new PackageSpec("PostSharp.Patterns.Threading", new Version(4, 1), PackageCompatibilitySet.ThreadingPackage);
        public static readonly PackageSpec Threading42Package = new PackageSpec("PostSharp.Patterns.Threading", new Version(4, 2), PackageCompatibilitySet.ThreadingPackage);
        public static readonly PackageSpec Model30Package = new PackageSpec("PostSharp.Patterns.Model", new Version(3, 0), PackageCompatibilitySet.ModelPackage);
        public static readonly PackageSpec Model40Package = new PackageSpec("PostSharp.Patterns.Model", new Version(4, 1), PackageCompatibilitySet.ModelPackage);
        /// <summary>
        /// The Common package reuses the Model package's compatibility set.
        /// </summary>
        public static readonly PackageSpec Common40Package = new PackageSpec("PostSharp.Patterns.Common", new Version(4, 1), PackageCompatibilitySet.ModelPackage);

        /// <summary>
        /// Marked as a reference, so the shared compatibility set is not treated as a child owned
        /// by each spec.
        /// </summary>
        [PostSharp.Patterns.Model.Reference]
        public PackageCompatibilitySet Compatibility { get; private set; }
    }
}
