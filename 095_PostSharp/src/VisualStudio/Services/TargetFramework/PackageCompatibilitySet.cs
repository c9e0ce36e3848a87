/*
 * Fixed package descriptions, each listing the library variants a package ships for different
 * platforms, with IsCompatible deciding whether a project's target platforms can use the package.
 * The constructor is private, so the static fields are the only instances and the lists are filled
 * once at type initialization. A package counts as compatible when at least one of its library
 * variants works with every platform the project targets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TargetFramework
{
    /// <summary>
    /// A list of target platforms associated with a package in a specific configuration.
    /// </summary>
    [Immutable]
    public sealed class PackageCompatibilitySet : Collection<LibraryCompatibilitySet>
    {
        public static readonly PackageCompatibilitySet CorePackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.CoreLibraryNetFramework,
            LibraryCompatibilitySet.CoreLibraryNetCoreApp,
            LibraryCompatibilitySet.CoreLibraryNetStandard,
        });

        public static readonly PackageCompatibilitySet ModelPackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.ModelLibraryNetFramework,
            LibraryCompatibilitySet.ModelLibraryNetCoreApp,
            LibraryCompatibilitySet.ModelLibraryNetStandard,
        });

        /// <summary>
        /// Only a .NET Framework variant is listed, so projects targeting only .NET Core or .NET
        /// Standard find no matching library here.
        /// </summary>
        public static readonly PackageCompatibilitySet CachingPackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.CachingLibraryNetFramework,
        });

        public static readonly PackageCompatibilitySet DiagnosticsPackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.DiagnosticsLibraryNetFramework,
            LibraryCompatibilitySet.DiagnosticsLibraryNetCoreApp,
            LibraryCompatibilitySet.DiagnosticsLibraryNetStandard,
        });

        public static readonly PackageCompatibilitySet ThreadingPackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.ThreadingLibraryNetFramework40,
            LibraryCompatibilitySet.ThreadingLibraryNetFramework45,
            LibraryCompatibilitySet.ThreadingLibraryNetCoreApp,
            LibraryCompatibilitySet.ThreadingLibraryNetStandard,
        });

        /// <summary>
        /// Reuses the same threading library variants as ThreadingPackage, so both packages give
        /// the same result from IsCompatible.
        /// </summary>
        public static readonly PackageCompatibilitySet DeadlockDetectionPackage = new PackageCompatibilitySet(new[]
        {
            LibraryCompatibilitySet.ThreadingLibraryNetFramework40,
            LibraryCompatibilitySet.ThreadingLibraryNetFramework45,
            LibraryCompatibilitySet.ThreadingLibraryNetCoreApp,
            LibraryCompatibilitySet.ThreadingLibraryNetStandard,
        });

        /// <summary>
        /// Copies the given variants in enumeration order through Collection.Add.
        /// </summary>
        private PackageCompatibilitySet(IEnumerable<LibraryCompatibilitySet> libraryCompatibilitySets)
        {
            foreach (LibraryCompatibilitySet libraryCompatibilitySet in libraryCompatibilitySets)
            {
                this.Add(libraryCompatibilitySet);
            }
        }

        /// <summary>
        /// Checks each library variant in turn and stops at the first one compatible with all
        /// target platforms; a portable project with two monikers needs one variant matching both.
        /// An empty targetPlatforms makes All true, so any package with at least one variant is
        /// compatible.
        /// </summary>
        public bool IsCompatible(LibraryCompatibilitySet targetPlatforms)
        {
            return
                this.Any(
                    library => targetPlatforms.All(targetPlatform => library.IsCompatibleWith(targetPlatform)));
        }
    }
}
