namespace NuGet.Versioning
{
    /// <summary>
    /// Defines how a minVersion should behave when creating a range.
    /// </summary>
    public enum NuGetVersionFloatBehavior
    {
        /// <summary>
        /// The minVersion is exact.
        /// </summary>
        None,

        /// <summary>
        /// Floating applies to the prerelease.
        /// Example: 1.0.0-*
        /// </summary>
        Prerelease,

        /// <summary>
        /// Floating applies to the [major].[minor].[patch].*.
        /// Prereleases do not float by default.
        /// This is used to match SemVer floating. Example: 1.0.0-*, 1.0.*, etc.
        /// Note: It is up to the user to verify SemVer/NuGetVersion comparing works
        /// correctly. Taking 1.0.0-* would match 1.0.0-* and 1.0.1, but would not match
        /// 1.0.0.0, as this compared the Revision to -* (the Prerelease tag), and numbers
        /// come before words.Anyone doing odd comparison.For example, “1.0.0-*” would potentially
        /// match a version "1.0.0-beta.9" but comparing the version to the range would result
        /// in  "1.0.0-beta.9" not satisfying "1.0.0-*"  so be aware when using this range how
        /// you compare to ranges.It is best to use this with [major].[minor].[patch] ranges(for example: 1.0.0.*,
        /// 1.*).
        /// </summary>
        Revision,

        /// <summary>
        /// Floating applies to the patch version.
        /// Prereleases do not float by default.
        /// Example: 1.0.*
        /// </summary>
        Patch,

        /// <summary>
        /// Floating applies to the minor version.
        /// Prereleases do not float by default.
        /// Example: 1.*
        /// </summary>
        Minor,

        /// <summary>
        /// Floating applies to the major version.
        /// Prereleases do not float by default.
        /// Example: *
        /// This would use Major.Minor.Patch and
        /// disregard the Revision and Release label.
        /// </summary>
        Major,

        /// <summary>
        /// The minVersion is the latest absolute version.
        /// Prereleases are included. Example: *-*
        /// </summary>
        AbsoluteLatest
    }
}
