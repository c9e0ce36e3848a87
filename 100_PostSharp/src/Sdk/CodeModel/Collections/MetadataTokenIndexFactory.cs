/*
 * Index factory that gives each collection it builds a fresh MetadataTokenIndex, so items are
 * keyed and sorted by metadata token.
 */
using PostSharp.Sdk.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    internal class MetadataTokenIndexFactory<ItemType> : IndexFactory<MetadataToken,ItemType>
        where ItemType : MetadataDeclaration
    {
        public override System.Collections.Generic.ICollection<ItemType> CreateCollection()
        {
            return new MetadataTokenIndex<ItemType>();
        }
    }
}
