/*
 * Holds offsets into the #Strings heap, two or four bytes wide, with 0 standing for a null string.
 * Reading resolves a nonzero offset through the image reader, and writing gets the offset for a
 * string from the image writer.
 */
using System.Text;

namespace PostSharp.Sdk.Binary.Metadata;

internal sealed unsafe class MetadataColumnString : MetadataColumn
{
    public MetadataColumnString(MetadataTable table, string columnName, int columnOrdinal)
        : base(table, columnName, columnOrdinal)
    {
        // Following ECMA-335, bit 0 of HeapSizes set means string heap offsets take 4 bytes.
        if (((int)this.Table.Tables.HeapSizes & 1) != 0)
            this.Size = 4;
        else
            this.Size = 2;
    }

    private int GetRawValue(MetadataRow row)
    {
        if (this.Size == 2)
            return *(ushort*)(row.Address + this.Offset);
        // The 4-byte offset is read as unsigned and then cast to int.
        return (int)*(uint*)(row.Address + this.Offset);
    }

    ///<summary>
    /// Gets the <see cref="string"/> of a specific <see cref="MetadataRow"/> stored in a
    /// current <see cref="MetadataColumn"/>.
    /// </summary>
    ///<param name="row">A <see cref="MetadataRow"/>.</param>
    ///<returns>The <see cref="string"/> of the <paramref name="row"/>.</returns>
    public string GetValue(MetadataRow row)
    {
        int rawValue = this.GetRawValue(row);
        if (rawValue == 0)
            return null;

        return this.Table.Tables.ImageReader.GetString(rawValue);
    }

    private void SetRawValue(MetadataRow row, uint value)
    {
        if (this.Size == 2)
            *(ushort*)(row.Address + this.Offset) = (ushort)value;
        else
            *(int*)(row.Address + this.Offset) = (int)value;
    }

    internal void SetValue(MetadataRow row, string value)
    {
        uint rawValue = (value == null ? 0 : this.Table.Tables.ImageWriter.GetStringToken( value ));

        this.SetRawValue(row, rawValue);
    }

    /// <summary>
    /// Copies the raw offset without resolving the string, and writes it at the target column's
    /// width.
    /// </summary>
    internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
    {
        ((MetadataColumnString) targetColumn).SetRawValue(targetRow, (uint) this.GetRawValue(sourceRow));
    }
}
