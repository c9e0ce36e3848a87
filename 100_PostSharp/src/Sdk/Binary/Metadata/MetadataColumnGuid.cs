/*
 * Column holding an index into the GUID heap, stored as 2 or 4 bytes depending on the LargeGuid
 * heap flag. Reading passes the raw index to the reader's GetGuid. Writing stores 0 for Guid.Empty
 * unless heap allocation is forced; otherwise it takes the index the writer's GetGuidToken
 * returns. Copy moves the raw index.
 */
using System;
using System.IO;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed class MetadataColumnGuid : MetadataColumn
    {
        public MetadataColumnGuid(MetadataTable table, string columnName, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        { }

        internal override void Initialize(int offset, int[] tableSizes, HeapSizes heapSizes)
        {
            base.Initialize(offset, tableSizes, heapSizes);
            this.Size = (heapSizes & HeapSizes.LargeGuid) != 0 ? 4 : 2;
        }

        unsafe uint GetRawValue(MetadataRow row)
        {
            if (this.Size == 2)
                return *(ushort*)(row.Address + this.Offset);
            else
                return *(uint*)(row.Address + this.Offset);
        }

        public Guid GetValue(MetadataRow row)
        {
            // Unlike the string and blob columns, index 0 is not special-cased here; it goes
            // straight to GetGuid.
            return this.Table.Tables.MetadataReader.GetGuid((int)this.GetRawValue(row));
        }

        unsafe void SetRawValue(MetadataRow row, uint index)
        {
            if (this.Size == 2)
                *(ushort*)(row.Address + this.Offset) = (ushort)index;
            else
                *(int*)(row.Address + this.Offset) = (int)index;
        }

        public void SetValue(MetadataRow row, Guid value, bool forceHeapAllocation = false)
        {
            uint dummyValueToken;
            this.SetValue(row, value, out dummyValueToken, forceHeapAllocation);
        }

        public void SetValue(MetadataRow row, Guid value, out uint valueToken, bool forceHeapAllocation)
        {
            uint index;
            // Guid.Empty is stored as index 0 without touching the heap. forceHeapAllocation makes
            // even an empty GUID get a heap index.
            if (value == Guid.Empty && !forceHeapAllocation)
                index = 0;
            else
                index = this.Table.Tables.MetadataWriter.GetGuidToken(value);
            
            // Reports the index actually stored, which is 0 in the empty case.
            valueToken = index;
            this.SetRawValue(row, index);
        }

        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            ((MetadataColumnGuid)targetColumn).SetRawValue(targetRow, this.GetRawValue(sourceRow));
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            // Writes the heap index in hex, not the GUID itself.
            writer.Write(String.Format("guid#{0:x}", this.GetRawValue(row)));
        }

        internal override string DebugTypeName
        {
            get { return "GUID"; }
        }
    }
}
