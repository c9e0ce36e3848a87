using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    /// <summary>
    /// The tiny header of a method body (ECMA-335 II.25.4.2): one byte, the format in the low 2 bits and the code size
    /// (below 64) in the upper 6.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMethodHeaderTiny
    {
        private byte flagsAndSize;

        public CorMethodFlags Flags
        {
            get => (CorMethodFlags) ( this.flagsAndSize & 0x3 );
            set => this.flagsAndSize = (byte) ( ( this.flagsAndSize & ~0x3 ) | ( (int) value & 0x3 ) );
        }

        public uint CodeSize
        {
            get => (uint) ( this.flagsAndSize >> 2 );
            set => this.flagsAndSize = (byte) ( ( this.flagsAndSize & 0x3 ) | ( (int) value << 2 ) );
        }
    }

    /// <summary>
    /// The fat header of a method body (ECMA-335 II.25.4.3): flags in the low 12 bits and the header size in 4-byte
    /// units in the upper 4 bits of the first word, then the maximal stack, the code size and the local-variable
    /// signature token.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMethodHeaderFat
    {
        private ushort flagsAndSize;
        public ushort MaxStack;
        public uint CodeSize;
        public uint LocalVarSigTok;

        public CorMethodFlags Flags
        {
            get => (CorMethodFlags) ( this.flagsAndSize & 0x0FFF );
            set => this.flagsAndSize = (ushort) ( ( this.flagsAndSize & 0xF000 ) | ( (int) value & 0x0FFF ) );
        }

        public int StructureSize
        {
            get => this.flagsAndSize >> 12;
            set => this.flagsAndSize = (ushort) ( ( this.flagsAndSize & 0x0FFF ) | ( value << 12 ) );
        }
    }

    /// <summary>
    /// The header of a small data section after a method body (ECMA-335 II.25.4.5): kind flags and a one-byte size.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMethodSectionSmall
    {
        public CorMethodSectionFlags Flags;
        public byte Size;
        private ushort reserved;
    }

    /// <summary>
    /// The header of a fat data section after a method body (ECMA-335 II.25.4.5): kind flags and a three-byte size.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CorMethodSectionFat
    {
        private uint flagsAndSize;

        public CorMethodSectionFlags Flags
        {
            get => (CorMethodSectionFlags) ( this.flagsAndSize & 0xFF );
            set => this.flagsAndSize = ( this.flagsAndSize & 0xFFFFFF00 ) | (byte) value;
        }

        public uint Size
        {
            get => this.flagsAndSize >> 8;
            set => this.flagsAndSize = ( this.flagsAndSize & 0xFF ) | ( value << 8 );
        }
    }
}
