/*
 * Represents one metadata table as RowCount fixed-size rows of RowSize bytes in unmanaged memory
 * starting at Address. The constructor registers the table in its MetadataTables at its ordinal.
 * Row handles and tokens convert by pointer arithmetic. Rows are handed out in sequence by
 * AllocRow from a cursor that resets whenever Address is set. GetSortedRows sorts row handles by
 * the primary key column. The token reference list records uint slots holding tokens into this
 * table, and RemapTokenReferences rewrites those slots with new indexes once rows are reordered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary.Metadata;

internal sealed unsafe class MetadataTable
{
    private byte* address;
    private byte* nextAllocatedRow;
    private List<TokenReference> tokenReferences;
    private bool isSorted;

    public MetadataColumn PrimaryKeyColumn { get; internal set; }

    /// <summary>
    /// Only tables with a primary key column that are not already marked sorted need sorting.
    /// </summary>
    public bool RequiresSorting => this.PrimaryKeyColumn != null && !this.IsSorted;

    /// <summary>
    /// Initializes a new instance of the <see cref="MetadataTable"/> class.
    /// </summary>
    public MetadataTable( MetadataTables tables, MetadataTableOrdinal tableOrdinal, int columnCount )
    {
        tables.Tables[(int) tableOrdinal] = this;
        this.Ordinal = tableOrdinal;
        this.Tables = tables;
        this.Columns = new MetadataColumn[columnCount];
    }

    internal void Reset()
    {
        this.isSorted = false;
    }

    public bool IsSorted
    {
        get { return this.isSorted; }
        internal set { this.isSorted = value; }
    }

    public int RowCount { get; internal set; }

    public int RowSize { get; internal set; }

    public MetadataTableOrdinal Ordinal { get; }

    public MetadataColumn[] Columns { get; private set; }

    public MetadataTables Tables { get; }

    public byte* Address
    {
        get { return this.address; }
        set
        {
            this.address = value;
            // Setting Address also resets the allocation cursor, so it must be set before any
            // AllocRow call.
            this.nextAllocatedRow = value;
        }
    }

    public MetadataRow GetRow( MetadataToken token )
    {
        return this.GetRow( token.Index );
    }

    public MetadataRow GetRow( int index )
    {
        // Example: index 3 with RowSize 6 gives Address + 18; the index is not checked against
        // RowCount.
        return new MetadataRow( this.address + index * this.RowSize, this.Ordinal );
    }

    public MetadataToken GetToken( MetadataRow row )
    {
        // Inverse of GetRow: a row at Address + 18 with RowSize 6 gives index 3.
        int index = (int) (row.Address - this.address) / this.RowSize;
        return MetadataToken.CreateFromIndex( this.Ordinal, index );
    }

    public MetadataRow GetNextRow( MetadataRow row )
    {
        MetadataRow nextRow = new MetadataRow( row.Address + this.RowSize, this.Ordinal );

        // Stepping past the last of RowCount rows, or before the first, yields a null row rather
        // than an address outside the table.
        if ( nextRow.Address >= this.address + this.RowSize * this.RowCount )
            return new MetadataRow( null, this.Ordinal );
        else
            return nextRow;
    }

    public MetadataRow GetPreviousRow( MetadataRow row )
    {
        MetadataRow previousRow = new MetadataRow( row.Address - this.RowSize, this.Ordinal );

        if ( previousRow.Address < this.address )
            return new MetadataRow( null, this.Ordinal );
        else
            return previousRow;
    }

    /// <summary>
    /// Number of rows AllocRow has handed out since Address was last set.
    /// </summary>
    public int AllocatedRowsCount => (int) ((this.nextAllocatedRow - this.address) / this.RowSize);

    public MetadataRow AllocRow()
    {
        MetadataRow row = new MetadataRow( this.nextAllocatedRow, this.Ordinal );
        this.nextAllocatedRow += this.RowSize;

        // The cursor moves before the check. With RowCount 2 and RowSize 4, two calls succeed and
        // the third throws, leaving the cursor advanced.
        if ( this.nextAllocatedRow > this.address + this.RowSize * this.RowCount )
            throw ExceptionHelper.Core.CreateAssertionFailedException( "MetadataTableOverflow", Ordinal, this.RowCount );

        return row;
    }


    /// <summary>
    /// rows always receives the first count rows in table order. When the table needs no sorting,
    /// the method returns false without sorting. Otherwise rows is returned sorted, and the method
    /// is true only when sorting changed the order.
    /// </summary>
    public bool GetSortedRows( int count, out MetadataRow[] rows )
    {
        // Build an array with rows in the order of the table. 
        rows = new MetadataRow[count];
        for ( int i = 0; i < count; i++ )
        {
            rows[i] = this.GetRow( i );
        }

        // Determine whether the table requires sorting.
        if ( !this.RequiresSorting )
            return false;

        // Sort the array.
        Array.Sort( rows, this.PrimaryKeyColumn );

        // Compare with the actual list of rows to determine whether sorting will be required at runtime.
        byte* previousRow = null;
        // Because the comparer breaks ties by address, the sorted order equals table order exactly
        // when addresses only rise, so one step down means reordering is needed.
        for ( int i = 0; i < count; i++ )
        {
            byte* row = rows[i].Address;
            if ( row < previousRow )
            {
                return true;
            }
            else
            {
                previousRow = row;
            }
        }

        return false;
    }

    public void AddTokenReference( MetadataToken token, uint* referenceAddress )
    {
        if ( this.tokenReferences == null )
        {
            this.tokenReferences = new List<TokenReference>();
        }

        // The list is created lazily; a table with no recorded references skips remapping.
        this.tokenReferences.Add( new TokenReference( token, referenceAddress ) );
    }

    public void RemapTokenReferences( int[] newIndexes )
    {
        if ( this.tokenReferences != null )
        {
            foreach ( TokenReference tokenReference in this.tokenReferences )
            {
                // newIndexes is indexed by the referenced row's old index. Each recorded pointer
                // must still point into live memory, because the new token value is written
                // straight through it.
                int newIndex = newIndexes[tokenReference.Token.Index];
                MetadataToken newToken = MetadataToken.CreateFromIndex( this.Ordinal, newIndex );

                *tokenReference.Address = newToken.Value;
            }
        }
    }

    public override string ToString()
    {
        return string.Format( CultureInfo.InvariantCulture, "MetadataTable Table={0}, Rows={1}", Ordinal, RowCount );
    }

    private struct TokenReference
    {
        public readonly MetadataToken Token;
        public readonly uint* Address;

        public TokenReference( MetadataToken token, uint* address )
        {
            this.Token = token;
            this.Address = address;
        }
    }
}
