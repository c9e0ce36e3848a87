/*
 * Fixed 4-byte column read and written as a raw int at the row's column offset.
 */
using System.IO;

namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed class MetadataColumnInt32 : MetadataColumn
    {
        public MetadataColumnInt32(MetadataTable table, string columnName, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        {
            // The width is fixed here rather than in Initialize.
            this.Size = 4;
        }

        public unsafe int GetValue(MetadataRow row)
        {
            return *(int*)(row.Address + this.Offset);
        }

        internal unsafe void SetValue(MetadataRow row, int value)
        {
            *(int*)(row.Address + this.Offset) = value;
        }

        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            ((MetadataColumnInt32)targetColumn).SetValue(targetRow, this.GetValue(sourceRow));
        }

        internal override string DebugTypeName
        {
            get { return "ULONG"; }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            // Negative values print as two's complement, so -1 prints as ffffffff.
            writer.Write( string.Format("{0:x8}", this.GetValue(row) ));
        }
    }
}
