// Stands in for Microsoft.ApplicationServer.Caching.DataCacheTag of the Windows Server AppFabric caching client (not
// served): a string tag attached to cached objects of a region.
using System;

namespace Microsoft.ApplicationServer.Caching
{
    /// <summary>
    /// A tag attached to cached objects; objects are found by tag within a region.
    /// </summary>
    public sealed class DataCacheTag : IEquatable<DataCacheTag>
    {
        private readonly string tag;

        /// <summary>
        /// Initializes a tag.
        /// </summary>
        public DataCacheTag( string tag )
        {
            this.tag = tag ?? throw new ArgumentNullException( nameof(tag) );
        }

        public bool Equals( DataCacheTag other ) => other != null && string.Equals( this.tag, other.tag, StringComparison.Ordinal );

        public override bool Equals( object obj ) => this.Equals( obj as DataCacheTag );

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode( this.tag );

        public override string ToString() => this.tag;
    }
}
