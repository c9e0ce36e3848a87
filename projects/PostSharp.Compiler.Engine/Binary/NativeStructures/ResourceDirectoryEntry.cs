using System.Runtime.InteropServices;
using System.Text;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    /// <summary>
    /// An entry of a resource directory (PE/COFF .rsrc): a name (offset of a length-prefixed UTF-16 string, high bit
    /// set) or a number, and the offset from the section start of a subdirectory (high bit set) or of a data entry.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal unsafe struct ResourceDirectoryEntry
    {
        private const uint highBit = 0x80000000;

        public uint NameOrId;
        public uint OffsetToData;

        public bool IsName => ( this.NameOrId & highBit ) != 0;

        public ushort Id
        {
            get => (ushort) this.NameOrId;
            set => this.NameOrId = value;
        }

        public bool IsDirectory
        {
            get => ( this.OffsetToData & highBit ) != 0;
            set => this.OffsetToData = value ? this.OffsetToData | highBit : this.OffsetToData & ~highBit;
        }

        public uint Offset => this.OffsetToData & ~highBit;

        /// <summary>
        /// Writes the name at the writer's position (within the resource section starting at <paramref name="sectionOffset"/>)
        /// and points the entry at it.
        /// </summary>
        public void SetName( int sectionOffset, string name, BufferWriter writer )
        {
            this.NameOrId = highBit | (uint) ( writer.Offset - sectionOffset );
            writer.WriteUInt16( (ushort) name.Length );
            writer.WriteBytes( Encoding.Unicode.GetBytes( name ) );
        }

        /// <summary>
        /// Points the entry at a subdirectory or data entry of the section, keeping the directory flag.
        /// </summary>
        public void SetOffsetToData( ResourceDirectory* section, void* target )
        {
            this.OffsetToData = ( this.OffsetToData & highBit ) | (uint) ( (byte*) target - (byte*) section );
        }
    }
}
