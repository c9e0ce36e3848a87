/*
 * Fixed 2-byte column, read as unsigned and written through a signed store of the same 16 bits.
 */
using System.IO;

namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed class MetadataColumnInt16 : MetadataColumn
    {
        public MetadataColumnInt16(MetadataTable table, string columnName, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        {
            // The width is fixed here; this column does not depend on heap flags or table sizes.
            this.Size = 2;
        }

        public unsafe ushort GetValue(MetadataRow row)
        {
            return *(ushort*) (row.Address + this.Offset);
        }

        public void SetValue(MetadataRow row, ushort value)
        {
            // Reinterprets the bits: 0xFFFF is stored as short -1, the same bit pattern.
            this.SetValue(row, (short)value);
        }

        public unsafe void SetValue(MetadataRow row, short value)
        {
            *(short*)(row.Address + this.Offset) = value;
        }

        /// <summary>
        /// The ushort value read from the source selects the ushort overload, which stores the same
        /// bits.
        /// </summary>
        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            ((MetadataColumnInt16)targetColumn).SetValue(targetRow, this.GetValue(sourceRow));
        }

        internal override string DebugTypeName
        {
            get { return "USHORT"; }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            writer.Write( string.Format("{0:x4}", this.GetValue(row)));
        }
    }
}
