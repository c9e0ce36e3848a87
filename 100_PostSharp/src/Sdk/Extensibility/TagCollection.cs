/*
 * Stores tags as boxed objects keyed by TagId, and CopyTo pushes every stored tag onto another
 * ITaggable, overwriting any tag there with the same id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility
{
    [Serializable]
    public sealed class TagCollection : ITaggable
    {
        readonly Dictionary<TagId, object> implementation = new Dictionary<TagId, object>();

        #region ITaggable Members

        public T GetTag<T>(TagId tagId)
        {
            object value;
            this.implementation.TryGetValue(tagId, out value);
            // A missing id gives a null object, returned as null for reference types; a stored
            // value of another type makes the cast throw InvalidCastException.
            return (T)value;
        }

        public void SetTag<T>(TagId tagId, T value)
        {
            implementation[tagId] = value;
        }
        #endregion

        [Obfuscation(Exclude = true)]
        internal void CopyTo(ITaggable taggable)
        {
            foreach (KeyValuePair<TagId, object> tag in this.implementation)
            {
                taggable.SetTag(tag.Key, tag.Value);
            }
        }


    }
}
