/*
 * Base for one column of a metadata table. The constructor registers the column in its table's
 * Columns array at its ordinal, and as the table's primary key column when flagged. It also serves
 * as the row comparer used to sort the table: subclasses supply CompareImpl, and rows with equal
 * keys are ordered by their memory address. Initialize records the column's byte offset within a
 * row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary.Metadata;

internal unsafe abstract class MetadataColumn : IComparer<MetadataRow>
{
    private readonly MetadataTable table;

    protected MetadataColumn( MetadataTable table, string name, int ordinal, bool isPrimaryKey )
    {
        this.table = table;
        // A later column built with the same ordinal replaces this entry.
        this.table.Columns[ordinal] = this;
        this.Ordinal = ordinal;
        if ( isPrimaryKey )
        {
            this.table.PrimaryKeyColumn = this;
        }

        this.Name = name;
    }

    public MetadataTable Table => this.table;

    public int Ordinal { get; }

    internal int Offset { get; private set; }

    internal int Size { get; set; }

    abstract internal void Copy( MetadataRow sourceRow, MetadataColumn targetColumn, MetadataRow targetRow );

    abstract internal string DebugTypeName { get; }

    abstract internal void WriteDebugValue( MetadataRow row, TextWriter writer );

    public string Name { get; }

    /// <summary>
    /// The base throws, so only columns that override this can act as a sort key.
    /// </summary>
    protected virtual int CompareImpl( MetadataRow x, MetadataRow y ) => throw new InvalidOperationException();

    public int Compare( MetadataRow x, MetadataRow y )
    {
        var result = this.CompareImpl( x, y );
        if ( result == 0 )
            result = ((IntPtr) x.Address).ToInt64().CompareTo( ((IntPtr) y.Address).ToInt64() );

        return result;
    }

    public virtual MetadataTable[] GetReferencedTables() => EmptyArray<MetadataTable>.GetInstance();

    public virtual void Remap( MetadataColumnIndexMap columnIndexMap ) { }

    [SuppressMessage( "Microsoft.Performance", "CA1822" )]
    internal virtual void Initialize( int offset, int[] tableSizes, HeapSizes heapSizes )
    {
        // Only the offset is kept here; the table and heap sizes are available for overrides.
        this.Offset = offset;
    }
}
