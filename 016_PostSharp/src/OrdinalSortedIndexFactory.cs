/*
 * Plugs OrdinalSortedIndex into the base factory, so the collections it builds are sorted by
 * Ordinal.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

internal class OrdinalSortedIndexFactory<T> : AppendingSortedListInt32IndexFactory<T>
    where T : NamedPositionedMetadataDeclaration
{
    protected override AppendingSortedListInt32Index<T> CreateCollectionImpl()
    {
        return new OrdinalSortedIndex<T>();
    }
}
