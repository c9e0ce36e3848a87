/*
 * Concrete column kinds read and write their values directly in a row's unmanaged buffer, at the
 * offset set by Initialize. Blob and GUID columns hold 2- or 4-byte heap indexes whose width
 * follows bits in the schema flags. For both, an index of zero stands for null or empty.
 * TokenColumn packs a one-based row id and a target-table tag into one coded index, and widens to
 * 4 bytes when any target table may outgrow the 16-bit form. Every CopyValue reads fromRow through
 * this column and writes toRow through the fromType column, so the two layouts may differ.
 */
using System;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

internal sealed class BlobColumn : Column
{
    public BlobColumn( MetadataTable table, string columnName, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {
    }

    internal override void Initialize( int offset )
    {
        base.Initialize( offset );
        // Bit 4 of the schema flags selects a 4-byte blob index; otherwise the index takes 2
        // bytes.
        this.SetSize( ( (byte) this.GetTable().Schema.Flags & 4 ) != 0 ? 4 : 2 );
    }

    /// <summary>
    /// Returns null when the stored index is zero, because ReadNativeBuffer then yields
    /// NativeBuffer.Null.
    /// </summary>
    public byte[] GetBytes( Row row )
    {
        BufferReader reader;
        this.ReadBufferReader( row, out reader );
        if ( reader.IsNull )
        {
            return null;
        }

        return reader.ToByteArray();
    }


    /// <summary>
    /// The stored width decides the read: a 2-byte index is zero-extended to uint.
    /// </summary>
    private unsafe uint GetIndexUnsigned( Row row )
    {
        if ( this.GetSize() == 2 )
        {
            return (uint)*((ushort*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
        else
        {
            return *((uint*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
    }

    public NativeBuffer ReadNativeBuffer( Row row )
    {
        // A zero offset means the row has no blob and maps to NativeBuffer.Null without touching
        // the heap.
        uint zblbOfs = this.GetIndexUnsigned( row );
        if ( zblbOfs == 0 )
        {
            return NativeBuffer.Null;
        }
        else
        {
            return this.GetTable().Schema.MetadataRows.GetBufferByOffset( (int) zblbOfs );
        }
    }

    /// <summary>
    /// A null buffer produces a default-constructed reader instead of wrapping it.
    /// </summary>
    public void ReadBufferReader( Row row, out BufferReader reader )
    {
        NativeBuffer buffer = this.ReadNativeBuffer( row );
        if ( buffer.IsNull )
        {
            reader = new BufferReader();
        }
        else
        {
            reader = new BufferReader( buffer );
        }
    }


    /// <summary>
    /// Non-null bytes go to the schema heaps together with this row and column; null writes index 0
    /// directly.
    /// </summary>
    public void WriteBytes( Row row, byte[] guid )
    {
        if ( guid != null )
        {
            this.GetTable().Schema.Heaps.SetValue( guid, row, this );
        }
        else
        {
            this.WriteValue( row, 0 );
        }
    }


    /// <summary>
    /// At size 2 the value is truncated to its low 16 bits, so 0x12345 is stored as 0x2345.
    /// </summary>
    public unsafe void WriteValue( Row row, uint value )
    {
        if ( this.GetSize() == 2 )
        {
            *((ushort*) ((row.GetRowBuffer()) + this.GetOffset())) = (ushort) value;
        }
        else
        {
            *((int*) ((row.GetRowBuffer()) + this.GetOffset())) = unchecked((int) value);
        }
    }

    /// <summary>
    /// Copies the raw heap index, so both rows must refer to the same blob heap for the value to
    /// mean the same thing.
    /// </summary>
    internal override void CopyValue( Row fromRow, Column fromType, Row toRow )
    {
        ( (BlobColumn)fromType ).WriteValue( toRow, this.GetIndexUnsigned( fromRow ) );
    }
}

internal class TokenColumn : Column
{
    private readonly TokenType[] targetTables;
    private readonly uint indexMask;
    private readonly byte indexShift;

    public TokenColumn( MetadataTable table, string columnName, TokenType[] targetTables, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {
        this.targetTables = targetTables;

        // Finds how many low bits are needed to tag the target table. With 3 targets, cx goes 2,
        // 1, 0, giving shift 2 and mask 3. With 1 target, no bits are used.
        int cx = this.targetTables.Length - 1;
        while ( cx > 0 )
        {
            cx >>= 1;
            this.indexShift++;
            this.indexMask = ( this.indexMask << 1 ) | 1;
        }
    }

    internal override void Initialize( int offset )
    {
        base.Initialize( offset );
        // nd is the largest row id that fits beside the tag in 16 bits. For example, shift 2 gives
        // 16383. Each target's table kind is its token type's top byte.
        uint nd = ( uint ) ( 65535 >> this.indexShift );
        foreach ( TokenType type in this.targetTables )
        {
            if ( this.GetTable().Schema.GetMaxRowCount( (MetadataTableKind) ( ( (int) type ) >> 24 ) ) > nd )
            {
                this.SetSize( 4 );
                return;
            }
        }

        this.SetSize( 2 );
    }

    private unsafe uint GetIndexUnsigned( Row row )
    {
        if ( this.GetSize() == 4 )
        {
            return *((uint*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
        else
        {
            return (uint) (ushort) *((ushort*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
    }

    /// <summary>
    /// The low bits select the target table and the rest hold a one-based row id, with 0 meaning
    /// null. For example, 13 with shift 2 gives tag 1 and rid 3, which yields targetTables[1] with
    /// row id 2.
    /// </summary>
    public MetadataToken GetToken( Row row )
    {
        uint cmixToken = GetIndexUnsigned( row );
        uint index = (uint) (cmixToken & this.indexMask);
        uint rid = (uint) (cmixToken >> this.indexShift);
        if ( rid == 0 )
        {
            return new MetadataToken();
        }
        else
        {
            return new MetadataToken( this.targetTables[index], (int) rid - 1 );
        }
    }

    /// <summary>
    /// Does the inverse of GetToken. Row id 2 in target 1 with shift 2 encodes as (3 &lt;&lt; 2) |
    /// 1 = 13. A token type outside targetTables throws ArgumentOutOfRangeException.
    /// </summary>
    public void SetToken( Row row, MetadataToken value )
    {
        uint cmixValue;
        if ( value.IsNull )
        {
            cmixValue = 0;
        }
        else
        {
            TokenType tableId = value.TokenType;
            int tableIndex = -1;
            for ( int i = 0; i < this.targetTables.Length; i++ )
            {
                if ( this.targetTables[i] == tableId )
                {
                    tableIndex = i;
                    break;
                }
            }

            if ( tableIndex < 0 )
            {
                throw new ArgumentOutOfRangeException( "token", value.ToString() );
            }

            cmixValue = ( uint ) ( ( value.RowId + 1 ) << this.indexShift | tableIndex );
        }

        this.SetIndexSigned( row, cmixValue );
    }

    private unsafe void SetIndexSigned( Row row, uint value )
    {
        if ( this.GetSize() == 4 )
        {
            *((int*) ((row.GetRowBuffer()) + this.GetOffset())) = unchecked((int) value);
        }
        else
        {
            *((ushort*) ((row.GetRowBuffer()) + this.GetOffset())) = unchecked((ushort) value);
        }
    }

    /// <summary>
    /// When both widths match, the coded value is copied as is. Otherwise it is decoded here and
    /// re-encoded with fromType's table list and width.
    /// </summary>
    internal override void CopyValue( Row fromRow, Column fromType, Row toRow )
    {
        TokenColumn fromToken = (TokenColumn)fromType;
        if ( fromToken.GetSize() == this.GetSize() )
        {
            fromToken.SetIndexSigned( toRow, this.GetIndexUnsigned( fromRow ) );
        }
        else
        {
            fromToken.SetToken( toRow, this.GetToken( fromRow ) );
        }
    }

    /// <summary>
    /// Compares the raw coded values, which orders rows by row id first and target tag second.
    /// </summary>
    protected override int CompareValues( Row thisRow, Row thatRow )
    {
        return this.GetIndexUnsigned( thisRow ).CompareTo( this.GetIndexUnsigned( thatRow ) );
    }

    /// <summary>
    /// Visits NewRowCount rows when that is positive, else RowCount. Only tokens pointing into
    /// tableKind are rewritten, and the zero-based RowId indexes the mapping array. Rows whose id
    /// does not change are left untouched.
    /// </summary>
    public override void RemapTokens( int[] table, MetadataTableKind tableKind )
    {
        int elementCount = this.GetTable().NewRowCount > 0 ? this.GetTable().NewRowCount : this.GetTable().RowCount;
        for ( int iRow = 0; iRow < elementCount; iRow++ )
        {
            Row row = this.GetTable().GetRow( iRow );
            MetadataToken token = this.GetToken( row );

            if ( !token.IsNull && TokenHelpers.GetTableKind( token.TokenType ) == (int) tableKind )
            {
                int oldRid = token.RowId;
                int newRid = table[token.RowId];

                if ( oldRid != newRid )
                {
                    token = new MetadataToken( tableKind, newRid );
                    this.SetToken( row, token );
                }
            }
        }
    }
}


internal sealed class GuidColumn : Column
{
    public GuidColumn( MetadataTable table, string columnName, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {
    }

    internal override void Initialize( int offset )
    {
        base.Initialize( offset );
        // Bit 2 of the schema flags selects a 4-byte GUID index; otherwise the index takes 2
        // bytes.
        this.SetSize( ( (byte) this.GetTable().Schema.Flags & 2 ) != 0 ? 4 : 2 );
    }


    private unsafe uint GetIndexUnsigned( Row row )
    {
        if ( this.GetSize() == 2 )
        {
            return (uint) *((ushort*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
        else
        {
            return *((uint*) ((row.GetRowBuffer()) + this.GetOffset()));
        }
    }


    /// <summary>
    /// Hands the raw stored index, including zero, to the GUID lookup.
    /// </summary>
    public System.Guid GetGuid( Row row )
    {
        return this.GetTable().Schema.MetadataRows.GetGuidByOffset( (int) GetIndexUnsigned( row ) );
    }

    private unsafe void SetIndexUnsigned( Row row, uint value )
    {
        if ( this.GetSize() == 2 )
        {
            *((ushort*) ((row.GetRowBuffer()) + this.GetOffset())) = (ushort) value;
        }
        else
        {
            *((int*) ((row.GetRowBuffer()) + this.GetOffset())) = unchecked((int) value);
        }
    }


    /// <summary>
    /// Guid.Empty is stored as index 0 without adding anything to the heap; any other value stores
    /// the index returned by the heaps.
    /// </summary>
    public void SetGuid( Row row, System.Guid guid )
    {
        uint index;
        if (guid == System.Guid.Empty)
        {
            index = 0;
        }
        else
        {
            index = this.GetTable().Schema.Heaps.SetValue(guid);
        }

        this.SetIndexUnsigned(row, index);
    }


    /// <summary>
    /// Copies the raw GUID index, with no lookup or re-insertion.
    /// </summary>
    internal override void CopyValue( Row fromRow, Column fromType, Row toRow )
    {
        ( (GuidColumn)fromType ).SetIndexUnsigned( toRow, this.GetIndexUnsigned( fromRow ) );
    }
}


internal sealed class Int16Column : Column
{
    public Int16Column( MetadataTable table, string columnName, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {
        // Size is fixed at 2 here, since the base Initialize only sets the offset.
        this.SetSize( 2 );
    }

    public unsafe short GetInt16( Row row )
    {
        return *((short*) ((row.GetRowBuffer()) + this.GetOffset()));
    }

    /// <summary>
    /// Reinterprets the unsigned value as short so the same two bytes are written.
    /// </summary>
    public void SetUInt16( Row row, ushort value )
    {
        SetInt16( row, (short) value );
    }

    public unsafe void SetInt16( Row row, short value )
    {
        *((short*) ((row.GetRowBuffer()) + this.GetOffset())) = value;
    }

    internal override void CopyValue( Row fromRow, Column fromType, Row toRow )
    {
        ((Int16Column)fromType).SetInt16( toRow, this.GetInt16( fromRow ) );
    }
}


internal sealed class Int32Column : Column
{
    public Int32Column( MetadataTable table, string columnName, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {
        // Size is fixed at 4 here, since the base Initialize only sets the offset.
        this.SetSize( 4 );
    }

    public unsafe int GetInt32( Row row )
    {
        return *((int*) ((row.GetRowBuffer()) + this.GetOffset()));
    }

    internal unsafe void SetInt32( Row row, int value )
    {
        *((int*) ((row.GetRowBuffer()) + this.GetOffset())) = value;
    }

    internal override void CopyValue( Row fromRow, Column fromType, Row toRow )
    {
        ((Int32Column)fromType).SetInt32( toRow, this.GetInt32( fromRow ) );
    }
}
