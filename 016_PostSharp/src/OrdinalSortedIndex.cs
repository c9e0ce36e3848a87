/*
 * A sorted Int32 index over named positioned declarations that orders each item by its Ordinal.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal class OrdinalSortedIndex<T> : AppendingSortedListInt32Index<T>
    where T : NamedPositionedMetadataDeclaration
{
    public OrdinalSortedIndex() :
        base(true)
    {
    }


    protected override int GetItemKey( T item )
    {
        return item.Ordinal;
    }
}
