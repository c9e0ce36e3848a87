/*
 * Stores row indexes into another metadata table as 1-based raw values, where 0 means null.
 * GetValue and SetValue convert between these raw values and tokens. The range methods treat each
 * row's value as the first of a contiguous run of child rows that ends where the next row's run
 * begins. Remap rewrites the stored indexes after the target table is renumbered.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary.Metadata;

internal sealed unsafe class MetadataColumnRowIndex : MetadataColumn
{
    private readonly MetadataTableOrdinal targetTable;

    public MetadataColumnRowIndex(MetadataTable table, string columnName, MetadataTableOrdinal targetTable,
                                  int columnOrdinal)
        : base(table, columnName, columnOrdinal)
    {
        this.targetTable = targetTable;

        // The width is fixed at construction. A target table with more than 65535 rows needs
        // 4-byte indexes; otherwise 2 bytes are enough.
        if (this.Table.Tables.GetMetadataTableSize(
               this.TargetTable) > ushort.MaxValue)
            this.Size = 4;
        else
            this.Size = 2;
    }

    public MetadataTableOrdinal TargetTable
    {
        get { return this.targetTable; }
    }

    private uint GetRawValue(MetadataRow row)
    {
        if (this.Size == 4)
            return *(uint*)(row.Address + this.Offset);
        return *(ushort*)(row.Address + this.Offset);
    }

    ///<summary>
    /// Gets the <see cref="MetadataToken"/> of a specific <see cref="MetadataRow"/> stored in a
    /// current <see cref="MetadataColumn"/>.
    /// </summary>
    ///<param name="row">A <see cref="MetadataRow"/>.</param>
    ///<returns>The <see cref="MetadataToken"/> of the <paramref name="row"/>.</returns>
    public MetadataToken GetValue(MetadataRow row)
    {
        // The raw value is one more than the row index, so raw 5 gives index 4 in the target
        // table.
        uint result = this.GetRawValue(row);
        if (result == 0) return default(MetadataToken);
        return new MetadataToken(this.TargetTable, (int)result - 1);
    }

    private void SetRawValue(MetadataRow row, uint value, bool checkSort)
    {
        if (this.Size == 4)
            *(int*)(row.Address + this.Offset) = (int)value;
        else
            *(ushort*)(row.Address + this.Offset) = (ushort)value;
    }

    public void SetValueRange(MetadataRow row, Range<MetadataToken> childrenRange)
    {
        this.SetValueRange(row, childrenRange.First, childrenRange.Last);
    }

    public void SetValueRange(MetadataRow row, MetadataToken firstChild, MetadataToken lastChild)
    {
        MetadataRow nextRow = this.Table.GetNextRow(row);

        if (firstChild.IsNull)
        {
            if (row.Address == this.Table.GetRow(0).Address)
            {
                // If this is the first row and we are assigning a null value, we must have a 1 nevertheless.
                this.SetRawValue(row, 1, true);
            }

            // Giving the next row the same start as this row encodes an empty run of children for
            // this row.
            if (!nextRow.IsNull)
            {
                this.SetRawValue(nextRow, this.GetRawValue(row), true);
            }
        }
        else
        {
            this.SetValue(row, firstChild);

            // The next row's run starts just after lastChild, which closes this row's range.
            if (!nextRow.IsNull)
                this.SetValue(nextRow, new MetadataToken(lastChild.Value + 1u));
        }
    }

    public void SetValue(MetadataRow row, MetadataToken value)
    {
        // This is the inverse of GetValue: index 4 is written as raw 5, and a null token is
        // written as 0.
        uint tokenValue = (uint)(value.IsNull ? 0 : value.Index + 1);
        this.SetRawValue(row, tokenValue, true);
    }

    internal void GetValueRange(MetadataRow row, out MetadataToken firstChild, out MetadataToken lastChild)
    {
        firstChild = this.GetValue(row);
        if (firstChild.IsNull) throw new AssertionFailedException();

        MetadataRow nextRow = this.Table.GetNextRow(row);

        if (!nextRow.IsNull)
        {
            MetadataToken nextToken = this.GetValue(nextRow);
            if (nextToken.IsNull) throw new AssertionFailedException();
            lastChild = new MetadataToken(nextToken.Value - 1);
        }
        else
        {
            // The last row has no successor, so its run extends to the target table's final row.
            lastChild = new MetadataToken(this.TargetTable, this.Table.Tables.Tables[(int)this.TargetTable].RowCount - 1);
        }
    }

    internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
    {
        MetadataColumnRowIndex target = (MetadataColumnRowIndex) targetColumn;
        // When the widths match, the raw value moves unchanged. Otherwise it goes through a token
        // so it is re-encoded at the target's width.
        if (this.Size == target.Size)
            target.SetRawValue(targetRow, this.GetRawValue(sourceRow), false);
        else
            target.SetValue(targetRow, this.GetValue(sourceRow));
    }

    protected override int CompareImpl(MetadataRow x, MetadataRow y)
    {
        // Because raw equals index plus one, rows with null sort first and the rest sort by
        // ascending target index.
        return this.GetRawValue(x).CompareTo(this.GetRawValue(y));
    }

    public override void Remap(int[] newIndexes, MetadataTableOrdinal ordinal)
    {
        if (this.targetTable != ordinal)
            throw new AssertionFailedException();

        // newIndexes maps each old target index to its new index. Only non-null values that
        // actually change are rewritten.
        int allocatedRows = this.Table.AllocatedRowsCount > 0 ? this.Table.AllocatedRowsCount : this.Table.RowCount;
        for (int i = 0; i < allocatedRows; i++)
        {
            MetadataRow row = this.Table.GetRow(i);
            MetadataToken value = this.GetValue(row);
            if (!value.IsNull)
            {
                int oldIndex = value.Index;
                int newIndex = newIndexes[value.Index];
                if (oldIndex != newIndex)
                {
                    value = new MetadataToken(ordinal, newIndex);
                    this.SetValue(row, value);
                }
            }
        }
    }
}
