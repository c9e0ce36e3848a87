using System;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Properties of the metadata root of a module (ECMA-335 II.24.2.1): its format version and the version string of
    /// the runtime it was built for (e.g. <c>v4.0.30319</c>).
    /// </summary>
    public sealed class MetadataProperties : ICloneable
    {
        public int MajorVersion { get; set; } = 1;

        public int MinorVersion { get; set; } = 1;

        public string VersionString { get; set; }

        public MetadataProperties Clone() => (MetadataProperties) this.MemberwiseClone();

        object ICloneable.Clone() => this.Clone();
    }
}
