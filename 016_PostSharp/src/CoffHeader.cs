/*
 * Maps a COFF file header byte for byte, with the optional header directly after it, and converts
 * the raw machine code through accessor methods.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Pack = 1 removes padding, so field order alone fixes each offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CoffHeader
{
    public uint Reserved;
    ushort machine;
    public ushort SectionCount;
    public uint Timestamp;
    public uint SymbolTableOffset;
    public uint SymbolCount;
    public ushort OptionalHeaderSize;
    public ushort Characteristics;
    public OptionalHeader OptionalHeader;
    public System.Reflection.ImageFileMachine Machine() { return (System.Reflection.ImageFileMachine)this.machine; }
    public void Machine( System.Reflection.ImageFileMachine value ) { this.machine = (ushort)value; }

}
