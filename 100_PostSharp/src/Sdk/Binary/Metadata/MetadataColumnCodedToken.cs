/*
 * Column holding a coded token: the low bits hold a tag that picks one token type from the
 * MetadataCodedTokenType list, and the remaining bits hold a one-based row number. The constructor
 * derives the tag width and mask from the list length. Initialize chooses a 2-byte or 4-byte field
 * from the referenced tables' row counts. GetValue and SetValue convert between that raw form and
 * MetadataToken. Remap rewrites stored tokens through a MetadataColumnIndexMap after rows are
 * reordered, and Copy moves values between columns whose widths may differ.
 */
using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Buffers;


namespace PostSharp.Sdk.Binary.Metadata
{
    internal class MetadataColumnCodedToken : MetadataColumn
    {
        private readonly MetadataCodedTokenType codedTokenType;

        /// <summary>
        /// Low-bit mask that selects the tag; it has indexShift one-bits.
        /// </summary>
        private readonly uint tableMask;
        /// <summary>
        /// Number of tag bits; the row number sits above them.
        /// </summary>
        private readonly byte indexShift;

        public MetadataColumnCodedToken(MetadataTable table, string columnName, MetadataCodedTokenType codedTokenType, int columnOrdinal, bool isPrimaryKey = false)
            : base(table, columnName, columnOrdinal, isPrimaryKey)
        {
            this.codedTokenType = codedTokenType;

            // Counts the bits needed for the largest tag, Length - 1. With three types, i goes 2,
            // 1, 0, giving shift 2 and mask 0b11. With a single type the loop does not run, so
            // shift and mask both stay 0.
            int i = this.codedTokenType.TokenTypes.Length - 1;
            while (i > 0)
            {
                i >>= 1;
                indexShift++;
                this.tableMask = (this.tableMask << 1) | 1;
            }
        }

        internal override void Initialize(int offset, int[] tableSizes, HeapSizes heapSizes)
        {
            base.Initialize(offset, tableSizes, heapSizes);

            // Largest row number that fits beside the tag in 16 bits; with shift 2 it is 16383.
            uint mask = (uint)(65535 >> this.indexShift);
            foreach (TokenType tokenType in this.codedTokenType.TokenTypes)
            {
                // tableSizes is indexed by table ordinal. One oversized referenced table is enough
                // to force 4 bytes.
                if (tableSizes[(int)tokenType.ToOrdinal()] > mask)
                {
                    this.Size = 4;
                    return;
                }
            }

            this.Size = 2;
        }

        unsafe uint GetRawValue(MetadataRow row)
        {
            if (this.Size == 4)
                return *(uint*)(row.Address + this.Offset);
            else
                return *(ushort*)(row.Address + this.Offset);
        }

        public MetadataToken GetValue( MetadataRow row )
        {
            uint rawValue = this.GetRawValue(row);

            // Example with TypeDefOrRef (shift 2): raw 9 gives tag 9 & 3 = 1, which is TypeRef,
            // and row 9 >> 2 = 2.
            uint tableIndex = rawValue & tableMask;
            uint rowIndex = rawValue >> this.indexShift;

            return MetadataToken.CreateFromValue(this.codedTokenType.TokenTypes[tableIndex], rowIndex);
        }

        public void SetValue(MetadataRow row, MetadataToken token)
        {
            uint rawValue;

            if (token.IsNull)
            {
                rawValue = 0;
            }
            else
            {
                TokenType tokenType = token.TokenType;
                int tableIndex = -1;
                // Linear search for the tag; the first matching position wins.
                for (int i = 0; i < this.codedTokenType.TokenTypes.Length; i++)
                {
                    if (this.codedTokenType.TokenTypes[i] == tokenType)
                    {
                        tableIndex = i;
                        break;
                    }
                }

                // The token's type is not one this coded kind can encode.
                if (tableIndex < 0)
                    throw new ArgumentOutOfRangeException("token", token.ToString());

                // Index is zero-based, so one is added. Example: a TypeRef at index 1 in
                // TypeDefOrRef stores (2 << 2) | 1 = 9, which GetValue decodes back.
                rawValue = (uint)((token.Index + 1) << this.indexShift | tableIndex);
            }

            this.SetRawValue(row, rawValue);
        }

        /// <summary>
        /// On a 2-byte column the high bits are dropped by the cast, so Initialize must have chosen
        /// the width correctly.
        /// </summary>
        unsafe void SetRawValue(MetadataRow row, uint value)
        {
            if (this.Size == 4)
                *(int*)(row.Address + this.Offset) = (int)value;
            else
                *(ushort*)(row.Address + this.Offset) = (ushort)value;
        }

        internal override void Copy(MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow)
        {
            MetadataColumnCodedToken targetColumnCodedToken = (MetadataColumnCodedToken) targetColumn;
            // With equal widths the raw value is copied as it is. Otherwise it is decoded and
            // re-encoded against the target column's own list and width.
            if (targetColumnCodedToken.Size == this.Size)
            {
                targetColumnCodedToken.SetRawValue(targetRow, this.GetRawValue( sourceRow ));
            }
            else
            {
                targetColumnCodedToken.SetValue(targetRow, this.GetValue( sourceRow ));
            }
        }

        protected override int CompareImpl(MetadataRow x, MetadataRow y)
        {
            // Compares encoded values: the row number is in the high bits, so rows order by row
            // number first and then by tag.
            return this.GetRawValue(x).CompareTo(this.GetRawValue(y));
        }

        public override MetadataTable[] GetReferencedTables( )
        {
            // One table per list position, so a type repeated in the list, such as Module in
            // CustomAttributeType, appears repeatedly.
            TokenType[] tokenTypes = this.codedTokenType.TokenTypes;
            MetadataTable[] tables = this.Table.Tables.Tables;
            MetadataTable[] referencedTables = new MetadataTable[tokenTypes.Length];
            for (int i = 0; i < tokenTypes.Length; i++)
            {
                referencedTables[i] = tables[(int)tokenTypes[i].ToOrdinal()];
            }

            return referencedTables;
        }

        public override void Remap(MetadataColumnIndexMap columnIndexMap)
        {
            // Uses AllocatedRowsCount when it is positive, otherwise RowCount.
            int rowCount = this.Table.AllocatedRowsCount > 0 ? this.Table.AllocatedRowsCount : this.Table.RowCount;
            for (int childRowIndex = 0; childRowIndex < rowCount; childRowIndex++)
            {
                MetadataRow childRow = this.Table.GetRow(childRowIndex);

                MetadataToken token = this.GetValue(childRow);
                if (!token.IsNull)
                {
                    MetadataTableOrdinal ordinal = token.TokenType.ToOrdinal();
                    int oldIndex = token.Index;
                    // The map is looked up with the token's own table, since each row may point
                    // into a different table. Only changed entries are rewritten.
                    int newIndex = columnIndexMap.GetNewIndex(ordinal, oldIndex);

                    if (oldIndex != newIndex)
                    {
                        token = MetadataToken.CreateFromIndex(ordinal, newIndex);
                        this.SetValue(childRow, token);
                    }
                }
            }
        }

        internal override string DebugTypeName
        {
            get { return this.codedTokenType.Name; }
        }

        internal override void WriteDebugValue(MetadataRow row, TextWriter writer)
        {
            // Prints the coded kind's name and the decoded token's value in eight hex digits.
            writer.Write(String.Format("{0}[{1:x8}]", this.DebugTypeName, this.GetValue(row).Value));
        }
    }
}
