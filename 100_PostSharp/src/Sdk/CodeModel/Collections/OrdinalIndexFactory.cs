/*
 * Supplies a new OrdinalIndex each time the appending sorted Int32 index factory needs an
 * implementation.
 */
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    internal class OrdinalIndexFactory<ItemType> : AppendingSortedListInt32IndexFactory<ItemType>
        where ItemType : NamedPositionedMetadataDeclaration
    {
        protected override AppendingSortedListInt32Index<ItemType> CreateCollectionImpl()
        {
            return new OrdinalIndex<ItemType>();
        }
    }
}
