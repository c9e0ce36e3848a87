/*
 * Overlays a small exception-handling section header whose one-byte Size gives the number of
 * 12-byte clauses that follow it.
 */
using PostSharp.Sdk.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct SmallExceptionSectionHeader
{
    public SectionHeader Header;
    public byte Size;
    public ushort Reserved;
    public uint GetClauseCount()
    {
        // Size 24 gives 2 clauses, and 28 gives (28-4)/12 = 2. Any size that matches neither form
        // throws.
        if ( ( Size % 12 ) == 0 )
        {
            return ( (uint)Size ) / 12;
        }

        if ( ( Size - 4 ) % 12 == 0 )
        {
            return ( (uint)( Size - 4 ) ) / 12;
        }

        throw ExceptionHelper.Core.CreateAssertionFailedException( "InvalidToken", Size, "Exception handling clause size (small)" );
    }
    public static SmallExceptionClause* GetClause( SmallExceptionSectionHeader* self, int index )
    {
        return (SmallExceptionClause*)( self + 1 ) + index;
    }

}
