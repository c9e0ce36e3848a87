/*
 * Holds one optional old-to-new row index array per table ordinal, in 56 slots.
 */
namespace PostSharp.Sdk.Binary.Metadata;

internal class MetadataColumnIndexMap
{
    private readonly int[][] newIndexMaps;

    public MetadataColumnIndexMap() => this.newIndexMaps = new int[56][];

    public bool IsReordered( MetadataTableOrdinal ordinal ) => this.newIndexMaps[(int) ordinal] != null;

    public void SetIndexMap( MetadataTableOrdinal ordinal, int[] newIndexes ) => this.newIndexMaps[(int) ordinal] = newIndexes;

    public int GetNewIndex( MetadataTableOrdinal ordinal, int oldIndex )
    {
        var newIndexes = this.newIndexMaps[(int) ordinal];
        // Tables without a map, and indexes outside the map, keep their old index. For example,
        // with map {2,0,1}, old 0 becomes 2 and old 5 stays 5.
        if ( newIndexes != null && oldIndex >= 0 && oldIndex < newIndexes.Length )
            return newIndexes[oldIndex];
        else
            return oldIndex;
    }
}
