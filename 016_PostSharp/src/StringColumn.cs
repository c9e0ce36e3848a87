/*
 * Maps a metadata table column to a string-heap index stored in each row's raw bytes, sized at 2
 * or 4 bytes by Initialize. GetString and SetString convert between that index and text, with
 * index 0 meaning null.
 */
#pragma warning disable 1591
internal sealed class StringColumn : Column
{

    public StringColumn( MetadataTable table, string columnName, int columnOrdinal )
        : base( table, columnName, columnOrdinal )
    {

    }

    internal override void Initialize( int offset )
    {
        base.Initialize( offset );

        // Per ECMA-335, bit 0 of the heap-size flags means the string heap needs 4-byte indexes.
        if ( ( (byte) this.GetTable().GetTablesStream().GetHeapSizeFlags() & 1 ) == 0 )
        {
            this.SetSize( 2 );
        }
        else
        {
            this.SetSize( 4 );
        }
    }

    unsafe int GetIndex( Row row )
    {
        if ( this.GetSize() == 2 )
        {
            return (int)*( (ushort*)(row.GetData() + this.GetOffset()) );
        }
        else
        {
            return (int) *( (uint*)( row.GetData() + this.GetOffset() ) );
        }
    }

    public string GetString( Row row )
    {
        int index = GetIndex( row );
        if ( index != 0 )
        {
            return this.GetTable().GetTablesStream().GetStringHeap().GetString( index );
        }
        else
        {
            return null;
        }
    }

    unsafe void SetIndex( Row row, uint value )
    {
        // The width written must match the size chosen in Initialize; a wider write would spill
        // into the next column's bytes.
        if ( this.GetSize() == 2 )
        {
            *( (ushort*)( row.GetData() + this.GetOffset() ) ) = (ushort)value;
        }
        else
        {
            *( (int*)( row.GetData() + this.GetOffset() ) ) = (int)value;
        }
    }

    internal void SetString( Row row, string value )
    {
        uint index;

        if ( value == null )
        {
            index = 0;
        }
        else
        {
            // Returns the heap offset of the string, adding it only if absent.
            index = this.GetTable().GetTablesStream().GetStringHeapBuilder().GetOrAddString( value );
        }
        this.SetIndex( row, index );
    }

    /// <summary>
    /// Copies the raw heap index rather than the text, so no lookup or heap insertion occurs;
    /// targetColumn must be a StringColumn.
    /// </summary>
    internal override void CopyValue( Row sourceRow, Column targetColumn, Row targetRow )
    {
        ( (StringColumn) targetColumn ).SetIndex( targetRow, (uint) GetIndex( sourceRow ) );
    }

}
