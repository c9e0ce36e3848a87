/*
 * Appending sorted Int32 index whose key for each declaration is its Ordinal, the key that
 * ordinal-based collections use for lookup.
 */
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    internal class OrdinalIndex<ItemType> : AppendingSortedListInt32Index<ItemType> where  ItemType : NamedPositionedMetadataDeclaration
    {
        public OrdinalIndex() 
            : base (true)
        {}

        protected override int GetItemKey( ItemType value )
        {
            return value.Ordinal;
        }
    }
}
