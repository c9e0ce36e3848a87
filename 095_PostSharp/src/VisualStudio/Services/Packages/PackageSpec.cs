/*
 * Builds a fixed, immutable catalog of package descriptions, each pairing a package name and a
 * two-part version with a compatibility set, an optional list of other catalog entries it depends
 * on, and a flag that every entry sets to true. Dependencies are expressed by pointing at other
 * static fields of this class, so the entries form a small graph rooted at the core PostSharp
 * packages.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    public partial class PackageSpec : DependencySpec
    {
        /// <summary>
        /// Core PostSharp entries pass null for dependencies, so they are the roots that the other
        /// entries build on.
        /// </summary>
        public static readonly PackageSpec PostSharp30Package = new(
            "PostSharp", new( 3, 0 ), PackageCompatibilitySet.CorePackage, null, true );

        public static readonly PackageSpec PostSharp41Package = new(
            "PostSharp", new( 4, 1 ), PackageCompatibilitySet.CorePackage, null, true );

        public static readonly PackageSpec PostSharp42Package = new(
            "PostSharp", new( 4, 2 ), PackageCompatibilitySet.CorePackage, null, true );

        public static readonly PackageSpec PostSharp50Package = new(
            "PostSharp", new( 5, 0 ), PackageCompatibilitySet.CorePackage, null, true );


        /// <summary>
        /// Several package names share one compatibility set; the three Common entries,
        /// Aggregation50Package and every Model entry all use the model set.
        /// </summary>
        public static readonly PackageSpec Common40Package = new(
            "PostSharp.Patterns.Common", new( 4, 1 ), PackageCompatibilitySet.ModelPackage, null, true );
        public static readonly PackageSpec Common42Package = new(
            "PostSharp.Patterns.Common", new( 4, 2 ), PackageCompatibilitySet.ModelPackage, null, true );
        public static readonly PackageSpec Common50Package = new(
            "PostSharp.Patterns.Common", new( 5, 0 ), PackageCompatibilitySet.ModelPackage, null, true );


        /// <summary>
        /// Static initializers run in declaration order, so every dependency array may only name
        /// fields declared above it; naming a later field would capture null.
        /// </summary>
        public static readonly PackageSpec Diagnostics30Package = new(
            "PostSharp.Patterns.Diagnostics", new( 3, 0 ), PackageCompatibilitySet.DiagnosticsPackage,
            new[] { PostSharp30Package }, true );

        public static readonly PackageSpec Diagnostics50Package = new(
            "PostSharp.Patterns.Diagnostics", new( 5, 0 ), PackageCompatibilitySet.DiagnosticsPackage,
            new[] { PostSharp30Package }, true );

        public static readonly PackageSpec DeadlockDetectionPackage = new(
            "PostSharp.Patterns.Threading", new( 3, 0 ), PackageCompatibilitySet.DeadlockDetectionPackage, new[] { PostSharp30Package }, true );

        public static readonly PackageSpec Threading40Package = new(
            "PostSharp.Patterns.Threading", new( 4, 1 ), PackageCompatibilitySet.ThreadingPackage,
            new[] { PostSharp41Package, Common40Package }, true );

        public static readonly PackageSpec Threading42Package = new(
            "PostSharp.Patterns.Threading", new( 4, 2 ), PackageCompatibilitySet.ThreadingPackage,
            new[] { PostSharp42Package, Common42Package }, true );

        /// <summary>
        /// Aggregation passes an empty array, not null as the core entries do, so code that reads
        /// dependencies may see either form for a package with none.
        /// </summary>
        public static readonly PackageSpec Aggregation50Package = new(
            "PostSharp.Patterns.Aggregation", new( 4, 1 ), PackageCompatibilitySet.ModelPackage, new PackageSpec[0], true );

        public static readonly PackageSpec Caching50Package = new(
            "PostSharp.Patterns.Caching", new( 5, 0 ), PackageCompatibilitySet.CachingPackage,
            new[] { PostSharp50Package, Common50Package }, true );

        public static readonly PackageSpec Model40Package = new(
            "PostSharp.Patterns.Model", new( 4, 1 ), PackageCompatibilitySet.ModelPackage,
            new[] { PostSharp41Package, Common40Package }, true );

        /// <summary>
        /// Model50Package lists Aggregation50Package, which is why that entry must stay declared
        /// above this one.
        /// </summary>
        public static readonly PackageSpec Model50Package = new(
            "PostSharp.Patterns.Model", new( 5, 0 ), PackageCompatibilitySet.ModelPackage,
            new[] { PostSharp50Package, Common50Package, Aggregation50Package }, true );

        /// <summary>
        /// The version 3.0 Threading and Model entries depend on Common40Package, whose version is
        /// 4.1.
        /// </summary>
        public static readonly PackageSpec Threading30Package = new(
            "PostSharp.Patterns.Threading", new( 3, 0 ), PackageCompatibilitySet.ThreadingPackage,
            new[] { PostSharp30Package, Common40Package }, true );

        public static readonly PackageSpec Model30Package = new(
            "PostSharp.Patterns.Model", new( 3, 0 ), PackageCompatibilitySet.ModelPackage,
            new[] { PostSharp30Package, Common40Package }, true );

        /// <summary>
        /// Marked as a reference so the immutable object model treats the compatibility set as a
        /// shared object rather than a child owned by this spec; the private setter keeps it
        /// assignable only inside the class.
        /// </summary>
        [Reference]
        public PackageCompatibilitySet Compatibility { get; private set; }
    }
}
