/*
 * Overlays a fat exception-handling section header and locates the 24-byte clauses that follow it
 * in memory.
 */
using PostSharp.Sdk.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct ExceptionSectionHeader
{
    public SectionHeader Header;
    private byte sizeLow;
    private ushort sizeHigh;
    /// <summary>
    /// Size is 24 bits split into a low byte and a high ushort; for example, sizeLow 0x34 with
    /// sizeHigh 0 gives 52.
    /// </summary>
    public uint Size() { return (uint)( this.sizeLow ) | ( (uint)( this.sizeHigh ) << 8 ); }
    public void Size( uint size ) { this.sizeLow = (byte)size; this.sizeHigh = (ushort)( size >> 8 ); }
    public uint GetClauseCount()
    {
        // Accepts a size with or without 4 extra header bytes: 48 gives 2 clauses, and 52 gives
        // (52-4)/24 = 2. Any other size throws.
        if ( this.Size() % 24 == 0 ) { return this.Size() / 24; }

        if ( ( this.Size() - 4 ) % 24 == 0 ) { return ( this.Size() - 4 ) / 24; }

        throw ExceptionHelper.Core.CreateAssertionFailedException( "InvalidToken", this.Size(), "Exception handling clause size (large)" );
    }
    /// <summary>
    /// Clauses start immediately past this struct, and index counts FatExceptionClause elements.
    /// </summary>
    public static FatExceptionClause* GetClause( ExceptionSectionHeader* self, int index )
    {
        return (FatExceptionClause*)( self + 1 ) + index;
    }

}
