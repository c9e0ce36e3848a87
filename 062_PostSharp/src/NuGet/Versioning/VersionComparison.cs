namespace NuGet.Versioning
{
    /// <summary>
    /// Default is the 0 value, so an uninitialized mode compares using all metadata. Changing
    /// member order changes which mode an unset value means.
    /// </summary>
    public enum VersionComparison
    {
        /// <summary>
        /// Uses all metadata for comparison and sorting. This mode will compare 1.0.0 and 1.0.0-alpha as not equal,
        /// and will sort 1.0.0 as greater than 1.0.0-alpha, and also sort revision and extension metadata.
        /// For most operations this is the best mode to use.
        /// </summary>
        Default,

        /// <summary>
        /// Compares only the version. This mode will evaluate 1.0.0 equals to 1.0.0-alpha, 1.0.0.0 and 1.0.0+BUILD.
        /// </summary>
        Version,

        /// <summary>
        /// Compares only the version and release labels. This mode will compare 1.0.0 equals to 1.0.0.0 or 1.0.0+BUILD,
        /// but not 1.0.0-alpha.
        /// </summary>
        VersionRelease,

        /// <summary>
        /// Comparse the version and both release and build metadata.
        /// </summary>
        VersionReleaseMetadata
    }
}
