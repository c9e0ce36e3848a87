using System;
using System.IO;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;


namespace PostSharp.Sdk.Binary.Metadata
{
    /// <summary>
    /// Holds a one-based row number in TargetTable, with 0 for null. It also serves as a run list:
    /// a row's children run from its own value up to just before the next row's value.
    /// </summary>
    internal sealed class MetadataColumnRowIndex : MetadataColumn
    {
        private readonly MetadataTableOrdinal targetTable;

        public MetadataColumnRowIndex(MetadataTable table, string columnName, MetadataTableOrdinal targetTable, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        {
            this.targetTable = targetTable;
        }

        internal override void Initialize(int offset, int[] tableSizes, HeapSizes heapSizes)
        {
            base.Initialize(offset, tableSizes, heapSizes);

            // 65535 rows still fit in 2 bytes, and from 65536 rows on the column takes 4 bytes.
            if (tableSizes[(int)this.targetTable] > 0xffff)
                this.Size = 4;
            else
                this.Size = 2;
        }

        public MetadataTableOrdinal TargetTable
        {
            get { return this.targetTable; }
        }

        public override MetadataTable[] GetReferencedTables()
        {
            return new MetadataTable[] { this.Table.Tables.Tables[(int)this.targetTable]};
        }

        unsafe uint GetRawValue(MetadataRow row)
        {
            if (this.Size == 4)
                return *(uint*)(row.Address + this.Offset);
            else
                return *(ushort*)(row.Address + this.Offset);
        }

        public MetadataToken GetValue(MetadataRow row)
        {
            uint index = this.GetRawValue(row);
            return MetadataToken.CreateFromValue(this.TargetTable, index);
        }

        unsafe void SetRawValue(MetadataRow row, uint value)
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

        /// <summary>
        /// Writes the start into this row and the end marker into the next row. For example,
        /// children at zero-based indexes 2 to 4 store 3 here and 6 in the next row.
        /// </summary>
        public unsafe void SetValueRange(MetadataRow row, MetadataToken firstChild, MetadataToken lastChild)
        {
            MetadataRow next = this.Table.GetNextRow(row);

            if (firstChild.IsNull)
            {
                // This is a clue to know whether the table was emptied or the last one of a not
                // empty table was remapped to null. If that's the first row of the table,
                // remap the value RowCount+1 to 1; otherwise, we cannot decide (assuming a 
                // zero-based Remapper here). In this case, the token value of the null token
                // will be MetadataToken.Null, which means either we copy it as is, or we 
                // use it as a clue to decide whether we empty a table or whether the last
                // one remapped to null.

                if ((IntPtr)row.Address == (IntPtr)this.Table.GetRow(0).Address)
                    this.SetRawValue(row, 1u);

                // Copying this row's value into the next row makes both equal, which GetValueRange
                // reads as an empty range. The first row gets 1 so that its empty range starts at
                // the first child.
                if (!next.IsNull)
                    this.SetRawValue(next, this.GetRawValue(row));
            }
            else
            {
                this.SetValue(row, firstChild);
                if (!next.IsNull)
                    this.SetValue(next, new MetadataToken(lastChild.Value + 1));
            }
        }

        public void SetValue(MetadataRow row, MetadataToken value)
        {
            uint index = (uint)(value.IsNull ? 0 : value.Index + 1);
            this.SetRawValue(row, index);
        }

        /// <summary>
        /// With exactly 65535 target rows the column stays 2 bytes, but the end marker 65536 wraps
        /// to 0 when stored. Reading 0 in that case restores 65536.
        /// </summary>
        uint GetRunListValue(MetadataRow row, int targetRowCount)
        {
            uint value = this.GetRawValue(row);
            
            // if table is not too big, we will store row counts in a smaller field, so we need also to handle
            // case when tailing value is zero. This is an exception in case this is the last row of the table, when
            // there are no other tables, and the reference was set before. In this case, the last MetadataToken
            // in this table is not null - the reference is zero based, ie. position is where it ends.

            if (value == 0 && Size == 2 && targetRowCount == 65535)
                return (uint)targetRowCount + 1;
            else
                return value;
        }

        internal void GetValueRange(MetadataRow row, 
            out MetadataToken firstChild, out MetadataToken lastChild)
        {
            int targetRowCount = this.Table.Tables.Tables[(int) this.TargetTable].RowCount;

            // The last parent's range ends at RowCount + 1, one past the last child; 10 children
            // end at 11.
            uint invalidIndex = (uint)(targetRowCount + 1);

            uint valueFirst = GetRunListValue(row, targetRowCount);
            
            MetadataRow nextRow = this.Table.GetNextRow(row);
            uint valueLast = nextRow.IsNull ? invalidIndex : GetRunListValue(nextRow, targetRowCount);

            // Ignore overwriting of invalid values to be able to read broken assemblies.
            if (valueFirst > invalidIndex || valueLast > invalidIndex)
            {
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown, SeverityType.Warning, "PS0281", new object[]{this.Table.Tables.MetadataReader?.ImageName ?? "<unknown>",
                    this.Table.Ordinal, this.Name, Math.Max(valueFirst, valueLast), this.targetTable, targetRowCount });

                // Values past the end are clamped after a warning so that damaged images still
                // load.
                valueFirst = Math.Min(valueFirst, invalidIndex);
                valueLast = Math.Min(valueLast, invalidIndex);
            }

            // A zero start, or a start not below the end, gives an empty range reported as two
            // null tokens.
            if (valueFirst == 0 ||
                valueFirst >= valueLast)
            {
                firstChild = MetadataToken.Null;
                lastChild = MetadataToken.Null;
            }
            else
            {
                firstChild = MetadataToken.CreateFromValue(this.TargetTable, valueFirst);
                // The end is exclusive, so the last child is one below it: values 3 and 6 give
                // children 3 to 5.
                lastChild = MetadataToken.CreateFromValue(this.TargetTable, valueLast - 1);
            }
        }

        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            MetadataColumnRowIndex targetColumnRowIndex = (MetadataColumnRowIndex)targetColumn;
            // When the widths match, the bits are copied as they are.
            if (this.Size == targetColumnRowIndex.Size)
            {
                targetColumnRowIndex.SetRawValue(targetRow, this.GetRawValue(sourceRow));
            }
            else
            {
                targetColumnRowIndex.SetValue(targetRow, this.GetValue(sourceRow));
            }
        }

        protected override int CompareImpl(MetadataRow x, MetadataRow y)
        {
            return this.GetRawValue(x).CompareTo(this.GetRawValue(y));
        }

        public override void Remap(MetadataColumnIndexMap columnIndexMap)
        {
            // Nothing to do when the target table kept its order.
            if (!columnIndexMap.IsReordered(this.targetTable))
                return;

            int rowCount = this.Table.AllocatedRowsCount > 0 ? this.Table.AllocatedRowsCount : this.Table.RowCount;
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                MetadataRow row = this.Table.GetRow(rowIndex);

                MetadataToken token = this.GetValue( row );
                if (!token.IsNull)
                {
                    int oldIndex = token.Index;
                    int newIndex = columnIndexMap.GetNewIndex(this.targetTable, oldIndex);

                    if (oldIndex != newIndex)
                    {
                        token = MetadataToken.CreateFromIndex(this.targetTable, newIndex);
                        this.SetValue(row, token);
                    }
                }
            }
        }

        internal override string DebugTypeName
        {
            get
            {
                return this.targetTable.ToString();
            }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            uint index = this.GetValue(row).Value;
            writer.Write(String.Format("{0}[{1:x}]", this.targetTable, index));
        }
    }
}
