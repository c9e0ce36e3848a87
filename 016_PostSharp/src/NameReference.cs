/*
 * Holds two 32-bit words: nameData carries a string offset and a 16-bit Length, and targetData
 * carries a 31-bit Offset with an IsRelative flag in its top bit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct NameReference
{
    private uint nameData;
    private uint targetData;
    public ushort Length() { return (ushort)( this.nameData & (uint)( 65535 ) ); }
    public void Length( ushort value ) { this.nameData = ( this.nameData & (uint)( 0xFFFF0000 ) ) | (uint)value; }
    public bool IsRelative() { return ( this.targetData & (uint)( 0x80000000 ) ) != 0; }
    public void IsRelative( bool value ) { this.targetData = ( this.targetData & ( 2147483647u ) ) | ( value ? 0x80000000 : 0 ); }
    public uint Offset() { return this.targetData & 2147483647u; }
    public void Offset( uint value ) { this.targetData = ( this.targetData & (uint)( 0x80000000 ) ) | value; }
    /// <summary>
    /// The low 31 bits of nameData are read as a byte offset from root to a StringHeapEntry.
    /// </summary>
    public string GetString( MetadataRoot* root )
    {
        StringHeapEntry* entry = (StringHeapEntry*)( (byte*)root + (int)( this.nameData & 2147483647u ) );
        return StringHeapEntry.ijd( entry );
    }
    public void WriteTo( int typeOffset, string data, PostSharp.Sdk.Buffers.BufferWriter sameTypeData )
    {
        // Aligning to 2 keeps the UTF-16 characters on an even offset, and Reserve makes room for
        // the 2-byte length plus two bytes per char.
        sameTypeData.Align( 2 );
        sameTypeData.Reserve( 2 + ( data.Length * 2 ) );
        // nameData becomes the distance from typeOffset to the length prefix with the top bit set,
        // which replaces any earlier Length bits.
        this.nameData = (uint)( sameTypeData.Offset - typeOffset ) | 0x80000000;
        sameTypeData.WriteUInt16( (ushort)( data.Length ) );

        fixed ( char* chars = data )
        {
            // Characters are copied as raw in-memory UTF-16 code units, with no terminator.
            sameTypeData.WriteBytes( (byte*)chars, data.Length * 2 );
        }
    }
    /// <summary>
    /// Offset is used as a byte distance from root, with the IsRelative bit masked off.
    /// </summary>
    public BlobEntry* GetBlob( MetadataRoot* root )
    {
        return (BlobEntry*)( (byte*)root + (int)this.Offset() );
    }
    public MetadataRoot* GetTarget( MetadataRoot* root )
    {
        return (MetadataRoot*)( (byte*)root + (int)this.Offset() );
    }
    public void SetOffset( MetadataRoot* root, void* elementOffset )
    {
        this.Offset( (uint)( (byte*)elementOffset - (byte*)root ) );
    }
    /// <summary>
    /// Stores elementOffset minus typeOffset, so 120 and 40 give 80, and IsRelative is left
    /// unchanged.
    /// </summary>
    public void SetOffset( int typeOffset, int elementOffset )
    {
        this.Offset( (uint)( elementOffset - typeOffset ) );
    }

}
