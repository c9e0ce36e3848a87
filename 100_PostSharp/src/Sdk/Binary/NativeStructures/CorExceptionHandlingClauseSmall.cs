using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Explicit, Size = 12 )]
    internal struct CorExceptionHandlingClauseSmall
    {
        [FieldOffset( 0 )]
        public ushort Flags;            // Used in CorExceptionFlag enum.

        [FieldOffset( 2 )]
        public ushort TryOffset;        // 16 bits.

        [FieldOffset( 4 )]
        public byte TryLength;          // 8 bits.

        [FieldOffset( 5 )]
        public ushort HandlerOffset;    // 16 bits.

        [FieldOffset( 7 )]
        public byte HandlerLength;      // 8 bits.

        // if ( Flags & CorExceptionFlag.Filter == 0 )
        [FieldOffset( 8 )]
        public uint ClassToken;         // Use this to get CLASS information.              

        // otherwise
        [FieldOffset( 8 )]
        public uint FilterOffset;

    }
}
