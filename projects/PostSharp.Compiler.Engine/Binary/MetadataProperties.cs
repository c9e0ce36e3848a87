namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// The header of the metadata root of a module: its version and the version string of the runtime it was built for.
    /// </summary>
    public sealed class MetadataProperties
    {
        public int MajorVersion { get; set; } = 1;

        public int MinorVersion { get; set; } = 1;

        /// <summary>
        /// Gets or sets the runtime version string (<c>v4.0.30319</c>).
        /// </summary>
        public string VersionString { get; set; }

        public MetadataProperties Clone() => (MetadataProperties) this.MemberwiseClone();
    }
}
