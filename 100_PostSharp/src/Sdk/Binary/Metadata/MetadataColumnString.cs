/*
 * Column holding an index into the string heap, stored as 2 or 4 bytes depending on the
 * LargeString heap flag. Index 0 means null in both directions: GetValue returns null for it, and
 * SetValue stores it for a null string. Any other string is stored as the index returned by the
 * writer's GetStringToken. Copy moves the raw index without looking up the string.
 */
using System.IO;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed class MetadataColumnString : MetadataColumn
    {
        public MetadataColumnString(MetadataTable table, string columnName, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        { }

        internal override void Initialize(int offset, int[] tableSizes, HeapSizes heapSizes)
        {
            base.Initialize(offset, tableSizes, heapSizes);
            this.Size = (heapSizes & HeapSizes.LargeString) != 0 ? 4 : 2;
        }

        /// <summary>
        /// Returns a signed int, unlike the other heap columns' uint.
        /// </summary>
        unsafe int GetRawValue(MetadataRow row)
        {
            if (this.Size == 2)
                return *(ushort*)(row.Address + this.Offset);
            else
                return *(int*)(row.Address + this.Offset);
        }

        public string GetValue(MetadataRow row)
        {
            int index = this.GetRawValue(row);
            // Only a non-zero index is looked up in the reader.
            if (index != 0)
                return this.Table.Tables.MetadataReader.GetString(index);
            else
                return null;
        }

        unsafe void SetRawValue(MetadataRow row, uint value)
        {
            if (this.Size == 2)
                *(ushort*)(row.Address + this.Offset) = (ushort)value;
            else
                *(int*)(row.Address + this.Offset) = (int)value;
        }

        internal void SetValue(MetadataRow row, string value)
        {
            uint index;
            // Null is encoded as index 0, the same value GetValue turns back into null.
            if (value == null)
                index = 0;
            else
                index = this.Table.Tables.MetadataWriter.GetStringToken(value);

            this.SetRawValue(row, index);
        }

        /// <summary>
        /// The raw index is copied unresolved; the target must also be a string column, or the cast
        /// throws.
        /// </summary>
        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            ((MetadataColumnString)targetColumn).SetRawValue(targetRow, (uint) this.GetRawValue(sourceRow));
        }

        internal override string DebugTypeName
        {
            get { return "string"; }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            writer.Write( "string" );
        }
    }
}
