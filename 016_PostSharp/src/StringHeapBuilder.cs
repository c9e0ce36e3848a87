/*
 * Builds a heap of zero-terminated UTF-8 strings in its buffer and hands out each string's byte
 * offset, storing each distinct string only once.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

internal unsafe sealed class StringHeapBuilder : BufferHolder
{
    readonly Dictionary<string, uint> offsets = new Dictionary<string, uint>( 1024, StringComparer.Ordinal );
    public StringHeapBuilder()
    {
        // Because of the leading zero byte, the first added string lands at offset 1.
        this.GetBuffer().WriteByte( 0 );
    }

    public uint GetOrAddOffset( string text )
    {
        uint offset;

        // Lookup is ordinal, so strings that differ only in case get separate entries.
        if ( !this.offsets.TryGetValue( text, out offset ) )
        {
            offset = this.AddString( text );
            this.offsets.Add( text, offset );
        }

        return offset;
    }
    private uint AddString( string text )
    {
        fixed ( char* chars = text )
        {
            uint offset = (uint)( this.GetBuffer().Offset );
            // The worst-case UTF-8 size plus one is reserved, but the buffer advances only by the
            // bytes actually written. For example, "abc" takes 3 bytes plus the zero, so the next
            // string starts 4 bytes later.
            int maxByteCount = Encoding.UTF8.GetMaxByteCount( text.Length ) + 1;
            byte* address = this.GetBuffer().GetAddress( maxByteCount );
            int byteCount = Encoding.UTF8.GetBytes( chars, text.Length, address, maxByteCount );
            this.GetBuffer().Move( byteCount );
            this.GetBuffer().WriteByte( 0 );
            return offset;
        }
    }

}
