/*
 * Describes one fixed-width field of a metadata table row by its byte offset and size inside the
 * row's unmanaged buffer. Subclasses supply how values are read, written, copied and compared.
 * Initialize sets the offset and must run before any read or write through a subclass. Sizes are
 * set either in subclass constructors or in their Initialize overrides. Compare orders rows by
 * column value first.
 */
using System;
using System.Collections.Generic;

internal abstract class Column : IComparer<Row>
{
    private readonly MetadataTable table;
    private int ofs;
    private int size;
    private bool isNullable;

    internal abstract void CopyValue(Row fromRow, Column fromType, Row toRow);

    protected Column( MetadataTable table, string name, int ordinal )
    {
        this.table = table;
    }

    public MetadataTable GetTable()
    {
        return this.table;
    }

    /// <summary>
    /// Gets the byte offset of the column within the table row.
    /// </summary>
    internal int GetOffset()
    {
        return this.ofs;
    }

    private void SetOffset( int value )
    {
        this.ofs = value;
    }

    /// <summary>
    /// Gets the size (in bytes) of the column.
    /// </summary>
    internal int GetSize()
    {
        return this.size;
    }

    internal void SetSize( int value )
    {
        this.size = value;
    }

    /// <summary>
    /// Columns that do not override this cannot act as a sort key, since Compare would throw here.
    /// </summary>
    protected virtual int CompareValues( Row thisRow, Row thatRow )
    {
        throw new InvalidOperationException();
    }

    public bool GetIsNullable()
    {
        return this.isNullable;
    }

    protected internal void SetIsNullable( bool value )
    {
        this.isNullable = value;
    }

    /// <summary>
    /// When values are equal, ties are broken by comparing the addresses of the two row buffers, so
    /// rows with distinct buffers never compare as 0.
    /// </summary>
    public unsafe int Compare( Row thisRow, Row thatRow )
    {
        int cmp = CompareValues( thisRow, thatRow );
        if ( cmp == 0 )
        {
            IntPtr ptr = (IntPtr) thisRow.GetRowBuffer();
            long cx = ptr.ToInt64();
            cmp = cx.CompareTo( ( ( IntPtr ) thatRow.GetRowBuffer() ).ToInt64() );
        }

        return cmp;
    }

    public virtual void RemapTokens( int[] table, MetadataTableKind tableKind )
    {
        throw new InvalidOperationException();
    }

    internal virtual void Initialize( int offset )
    {
        this.SetOffset( offset );
    }
}
