/*
 * Column holding an offset into the blob heap, stored as 2 or 4 bytes depending on the LargeBlob
 * heap flag. Reads treat offset 0 as no blob and otherwise ask the metadata reader for the heap
 * segment. A byte array can be exposed as a NativeBuffer, a BufferReader or a copied array. Writes
 * of non-null arrays go through the metadata writer; null writes offset 0.
 */
using System.IO;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed class MetadataColumnBlob : MetadataColumn
    {
        public MetadataColumnBlob(MetadataTable table, string columnName, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        { }

        internal override void Initialize(int offset, int[] tableSizes, HeapSizes heapSizes)
        {
            base.Initialize(offset, tableSizes, heapSizes);
            // Size must be set before any read or write, because every accessor branches on it to
            // choose a 2-byte or 4-byte access.
            this.Size = (heapSizes & HeapSizes.LargeBlob) != 0 ? 4 : 2;
        }

        public byte[] GetValueByteArray(MetadataRow row)
        {
            BufferReader bufferReader;
            this.GetValueBufferReader(row, out bufferReader);
            if (bufferReader.IsNull)
                return null;
            else
                return bufferReader.ToByteArray();
        }

        /// <summary>
        /// Reads the unsigned offset in place at the row's address plus this column's offset within
        /// the row.
        /// </summary>
        unsafe uint GetRawValue(MetadataRow row)
        {
            if (this.Size == 2)
                return *(ushort*)(row.Address + this.Offset);
            else
                return *(uint*)(row.Address + this.Offset);
        }

        public NativeBuffer GetValueNativeBuffer(MetadataRow row)
        {
            uint index = GetRawValue(row);
            // Offset 0 is the no-blob marker, so it maps to NativeBuffer.Null instead of a heap
            // lookup.
            if (index == 0)
                return NativeBuffer.Null;
            else
                return this.Table.Tables.MetadataReader.GetBlobHeapSegment((int)index);
        }

        public void GetValueBufferReader(MetadataRow row, out BufferReader bufferReader)
        {
            NativeBuffer nativeBuffer = this.GetValueNativeBuffer(row);
            if (nativeBuffer.IsNull)
            {
                bufferReader = new BufferReader();
            }
            else
            {
                bufferReader = new BufferReader(nativeBuffer);
            }
        }

        public bool IsNull(MetadataRow row)
        {
            return this.GetRawValue(row) == 0;
        }

        /// <summary>
        /// A non-null array is handed to the writer together with this row and column, rather than
        /// an index being stored here. Null stores 0, which IsNull and GetValueNativeBuffer read
        /// back as no blob.
        /// </summary>
        public void SetValue(MetadataRow row, byte[] array)
        {
            if (array != null)
                this.Table.Tables.MetadataWriter.WriteBlob(array, row, this);
            else
                this.SetValue(row, 0u);
        }

        /// <summary>
        /// On a 2-byte column the cast keeps only the low 16 bits of the index.
        /// </summary>
        public unsafe void SetValue(MetadataRow row, uint index)
        {
            if (this.Size == 2)
                *(ushort*)(row.Address + this.Offset) = (ushort)index;
            else
                *(int*)(row.Address + this.Offset) = (int)index;
        }

        internal override string DebugTypeName
        {
            get { return "blob"; }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            writer.Write("blob");
        }

        /// <summary>
        /// Moves the raw heap offset without resolving it. The target must also be a blob column,
        /// or the cast throws.
        /// </summary>
        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            ((MetadataColumnBlob) targetColumn).SetValue(targetRow, this.GetRawValue(sourceRow));
        }
    }
}
