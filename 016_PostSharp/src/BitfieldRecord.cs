/*
 * Lays out a 12-byte record whose first 16 bits pack a ValueKind in the low 12 bits and a level in
 * the high 4, followed by an id, an offset and a size.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct BitfieldRecord
{
    [FieldOffset(0)]
    private ushort kindAndLevel;
    [FieldOffset(2)]
    public ushort Id;
    [FieldOffset(4)]
    public uint Offset;
    [FieldOffset(8)]
    public uint Size;
    public ValueKind Kind() { return (ValueKind)( kindAndLevel & 4095 ); }
    public void Kind( ValueKind value ) { kindAndLevel = (ushort)( ( kindAndLevel & ~4095 ) | ( (int)value ) ); }
    public int Level() { return kindAndLevel >> 12; }
    /// <summary>
    /// The low 12 bits keep the kind, so kind 5 with level 2 is stored as 0x2005.
    /// </summary>
    public void Level( int value ) { kindAndLevel = (ushort)( ( kindAndLevel & 4095 ) | ( value << 12 ) ); }

}
