/*
 * Groups the framework monikers a library supports and answers whether any of them is compatible
 * with a given target platform. Because the set is a HashSet, it uses FrameworkMoniker equality,
 * so monikers with the same string are stored once. The static sets pair each library flavour with
 * the lowest framework version it accepts.
 */
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.TargetFramework
{
    public sealed class LibraryCompatibilitySet : HashSet<FrameworkMoniker>
    {
        /// <summary>
        /// The cast selects the IEnumerable overload; passing the array unchanged would bind back
        /// to this same constructor.
        /// </summary>
        public LibraryCompatibilitySet(params FrameworkMoniker[] compatibleFrameworks) : this ((IEnumerable<FrameworkMoniker>)compatibleFrameworks)
        {
        }

        public LibraryCompatibilitySet(IEnumerable<FrameworkMoniker> compatibleFrameworks) : base (compatibleFrameworks)
        {
        }

        public bool IsCompatibleWith(FrameworkMoniker targetPlatform)
        {
            // True if at least one member accepts the target; an empty set such as None returns
            // false for every target.
            return this.Any(supportedPlatform => supportedPlatform.IsCompatibleWith(targetPlatform));
        }
        
        public override string ToString()
        {
            // The order follows HashSet enumeration, not the order the monikers were given in.
            return string.Join(", ", this.Select(x => x.ToString()));
        }

        /// <summary>
        /// Holds no monikers, so IsCompatibleWith is false for every platform.
        /// </summary>
        public static readonly LibraryCompatibilitySet None = new LibraryCompatibilitySet();

        /// <summary>
        /// Because NetFramework35 has a "*" profile, this accepts any .NETFramework version 3.5 or
        /// later with any profile.
        /// </summary>
        public static readonly LibraryCompatibilitySet CoreLibraryNetFramework = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework35);
        /// <summary>
        /// The NetCoreApp and NetStandard sets accept only targets with an empty profile, at
        /// version 1.0 or later for .NETCoreApp and 1.3 or later for .NETStandard.
        /// </summary>
        public static readonly LibraryCompatibilitySet CoreLibraryNetCoreApp = new LibraryCompatibilitySet(FrameworkMoniker.NetCoreApp10);
        public static readonly LibraryCompatibilitySet CoreLibraryNetStandard = new LibraryCompatibilitySet(FrameworkMoniker.NetStandard13);

        public static readonly LibraryCompatibilitySet ModelLibraryNetFramework = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework40);
        public static readonly LibraryCompatibilitySet ModelLibraryNetCoreApp = new LibraryCompatibilitySet(FrameworkMoniker.NetCoreApp10);
        public static readonly LibraryCompatibilitySet ModelLibraryNetStandard = new LibraryCompatibilitySet(FrameworkMoniker.NetStandard13);

        public static readonly LibraryCompatibilitySet CachingLibraryNetFramework = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework46);

        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetFramework = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework40);
        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetCoreApp = new LibraryCompatibilitySet(FrameworkMoniker.NetCoreApp10);
        public static readonly LibraryCompatibilitySet DiagnosticsLibraryNetStandard = new LibraryCompatibilitySet(FrameworkMoniker.NetStandard13);

        /// <summary>
        /// The two threading .NET Framework sets differ only in their minimum version: 4.5 here and
        /// 4.0 in the next set.
        /// </summary>
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework45 = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework45);
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetFramework40 = new LibraryCompatibilitySet(FrameworkMoniker.NetFramework40);
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetCoreApp = new LibraryCompatibilitySet(FrameworkMoniker.NetCoreApp10);
        public static readonly LibraryCompatibilitySet ThreadingLibraryNetStandard = new LibraryCompatibilitySet(FrameworkMoniker.NetStandard13);
    }
}
