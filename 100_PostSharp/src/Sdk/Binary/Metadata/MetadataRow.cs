/*
 * Serves as a handle to one metadata row that is only a raw pointer to the row's bytes. Equality,
 * ordering and hashing all compare that address. The table ordinal given to the constructor is not
 * stored, and the CheckTable methods are empty and compiled in only under DEBUG.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Sdk.Binary.Metadata;

internal unsafe struct MetadataRow : IEquatable<MetadataRow>
{
    /// <summary>
    /// The default value has a null address, so IsNull is true for it.
    /// </summary>
    public static readonly MetadataRow Null;
    private readonly byte* address;

    internal MetadataRow( byte* address, MetadataTableOrdinal table ) => this.address = address;

    internal byte* Address => this.address;

    [Conditional( "DEBUG" )]
    internal void CheckTable( MetadataTableOrdinal table ) { }

    [Conditional( "DEBUG" )]
    internal void CheckTable( MetadataTable table ) { }

    [Conditional( "DEBUG" )]
    internal void CheckTable( MetadataRow row ) { }

    public bool IsNull => this.address == null;

    /// <summary>
    /// Ordering follows memory position; inside one table buffer that is row index order, which
    /// MetadataColumn.Compare uses as its tie-break.
    /// </summary>
    public static bool operator <( MetadataRow left, MetadataRow right )
    {
        return left.address < right.address;
    }

    public static bool operator >( MetadataRow left, MetadataRow right )
    {
        return left.address > right.address;
    }

    public static bool operator <=( MetadataRow left, MetadataRow right )
    {
        return left.address <= right.address;
    }

    public static bool operator >=( MetadataRow left, MetadataRow right )
    {
        return left.address >= right.address;
    }


    public static bool operator ==( MetadataRow left, MetadataRow right )
    {
        return left.address == right.address;
    }

    public static bool operator !=( MetadataRow left, MetadataRow right )
    {
        return left.address != right.address;
    }

    public bool Equals( MetadataRow other ) => this.address == other.address;

    public override bool Equals( object obj )
    {
        return obj is MetadataRow && this.Equals( (MetadataRow) obj );
    }

    public override int GetHashCode()
    {
        // Hashes the pointer value, consistent with the address-based Equals.
        return ((IntPtr) this.address).GetHashCode();
    }
}
