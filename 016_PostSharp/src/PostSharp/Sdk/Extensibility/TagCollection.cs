/*
 * Stores arbitrary objects keyed by TagId in a dictionary, read and written through GetTag and
 * SetTag, and can replay every stored pair onto another ITaggable.
 */
using PostSharp.Sdk.CodeModel;
using System;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable 1591

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Collection of <see cref="ITaggable"/> interface implementations.
    /// </summary>
    [Serializable]
    public sealed class TagCollection : ITaggable
    {
        private readonly Dictionary<TagId, object> taggables = new Dictionary<TagId, object>();

        public object GetTag( TagId tagId )
        {
            // A missing key leaves value at its default, so null means either never set or set to
            // null.
            this.taggables.TryGetValue( tagId, out object value );
            return value;
        }

        public void SetTag( TagId tagId, object value )
        {
            // The indexer replaces any earlier value for the same TagId rather than throwing.
            this.taggables[ tagId ] = value;
        }

        [Obfuscation( Exclude = true )]
        internal void CopyTo( ITaggable targetTaggable )
        {
            foreach ( var pair in this.taggables )
            {
                // Each pair goes through the target's own SetTag, so that implementation decides
                // how existing tags are treated.
                targetTaggable.SetTag( pair.Key, pair.Value );
            }
        }
    }
}
