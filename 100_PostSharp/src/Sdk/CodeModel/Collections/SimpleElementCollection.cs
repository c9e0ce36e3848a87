/*
 * Element collection backed by a plain List from the default list factory; the indexer reads by
 * position and depends on the implementation being that List.
 */
using System.Collections.Generic;

using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public abstract class SimpleElementCollection<T> : ElementCollection<T> where T : Element
    {
        internal SimpleElementCollection(Declaration parent, string role) : base(parent, role)
        {}

        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            return ListFactory<T>.Default;
        }

        public T this[int index]
        {
            get
            {
                return ((List<T>) base.Implementation)[index];
            }
        }
    }
}
