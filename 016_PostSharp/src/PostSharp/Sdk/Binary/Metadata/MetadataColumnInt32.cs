/*
 * Reads and writes a 4-byte signed integer at this column's offset directly in a row's memory.
 * Copy moves the value unchanged into another column, which it casts to the same type.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary.Metadata;

internal sealed unsafe class MetadataColumnInt32 : MetadataColumn
{
    public MetadataColumnInt32(MetadataTable table, string columnName, int columnOrdinal)
        : base(table, columnName, columnOrdinal)
    {
        this.Size = 4;
    }

    public int GetValue(MetadataRow row)
    {
        return *(int *) (row.Address + this.Offset);
    }

    internal void SetValue(MetadataRow row, int value)
    {
        *(int *) (row.Address + this.Offset) = value;
    }

    internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
    {
        ((MetadataColumnInt32) targetColumn).SetValue(targetRow, this.GetValue(sourceRow));
    }
}
