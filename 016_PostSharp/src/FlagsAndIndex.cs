/*
 * Packs a SectionKind into the top 4 bits of a ushort and a 12-bit index into the rest.
 */
using System;
using System.Diagnostics.CodeAnalysis;

internal struct FlagsAndIndex
{
    ushort bits;
    public SectionKind SectionKind() { return (SectionKind)( this.bits >> 12 ); }
    public void SectionKind( SectionKind value ) { this.bits = (ushort)( ( this.bits & 4095 ) | ( (int)value ) << 12 ); }
    public uint Index() { return (uint)( this.bits ) & 4095; }
    /// <summary>
    /// 61440 is 0xF000, so the kind bits are kept while the index is replaced.
    /// </summary>
    public void Index( uint value ) { this.bits = (ushort)( ( this.bits & 61440 ) | ( (ushort)value ) ); }

}
