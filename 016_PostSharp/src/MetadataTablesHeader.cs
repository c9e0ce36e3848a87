/*
 * Overlays a packed tables header whose Valid mask says which of 64 tables are present. An array
 * of one uint row count per present table follows it directly, and the static helpers index and
 * measure that array through a pointer to the header.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct MetadataTablesHeader
{
    public uint Reserved;
    public byte MajorVersion;
    public byte MinorVersion;
    public HeapSizeFlags HeapSizes;
    public byte Reserved2;
    public ulong Valid;
    public ulong Sorted;
    /// <summary>
    /// Maps each table number to its slot in the row-count array, or to -1 when the table is
    /// absent; for example, Valid 0b1011 gives 0, 1, -1, 2 for tables 0 to 3.
    /// </summary>
    public static int[] GetRowIndexMap( MetadataTablesHeader* self )
    {
        int[] map = new int[64];
        ulong valid = (*self).Valid;
        int nextIndex = 0;

        for ( int table = 0; table < 64; table++ )
        {
            if ( ( valid & 1UL ) != 0UL )
            {
                map[table] = nextIndex;
                nextIndex++;
            }
            else
            {
                map[table] = -1;
            }

            valid >>= 1;
        }

        return map;
    }
    /// <summary>
    /// Sets bit i of Valid when p[i] is above zero, so tables with no rows are marked absent.
    /// </summary>
    public void SetValid( int[] p )
    {
        ulong mask = 0UL;
        ulong bit = 1UL;

        foreach ( int count in p )
        {
            if ( count > 0 )
            {
                mask |= bit;
            }

            bit <<= 1;
        }

        this.Valid = mask;
    }
    /// <summary>
    /// Counts the set bits of Valid, which is the number of row-count entries, not a sum of rows.
    /// </summary>
    public static uint CountRows( MetadataTablesHeader* self )
    {
        uint count = 0;
        ulong valid = (*self).Valid;

        for ( int table = 0; table < 64; table++ )
        {
            if ( ( valid & 1UL ) != 0UL )
            {
                count++;
            }

            valid >>= 1;
        }

        return count;
    }
    /// <summary>
    /// index is a slot position, as returned by GetRowIndexMap, not a table number.
    /// </summary>
    public static uint GetRowCount( MetadataTablesHeader* self, int index )
    {
        return *( (uint*)( self + 1 ) + index );
    }
    public static IntPtr GetTablesEnd( MetadataTablesHeader* self )
    {
        // For example, three present tables put the end 12 bytes past the header.
        return (IntPtr)( (byte*)( self + 1 ) + CountRows( self ) * (uint)( 4 ) );
    }

}
