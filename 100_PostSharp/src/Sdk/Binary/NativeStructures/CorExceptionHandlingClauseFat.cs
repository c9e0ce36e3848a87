/*
 * The fat-format exception handling clause of a method body, 24 bytes long, with 32-bit flags, try
 * and handler offsets and lengths. Explicit offsets mirror the binary layout, so each field starts
 * four bytes after the previous one, from 0 through 20.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Explicit, Size = 24 )]
    internal struct CorExceptionHandlingClauseFat
    {
        [FieldOffset( 0 )]
        public uint Flags;  // Used in CorExceptionFlag enum.

        [FieldOffset( 4 )]
        public uint TryOffset;

        [FieldOffset( 8 )]
        public uint TryLength;

        [FieldOffset( 12 )]
        public uint HandlerOffset;

        [FieldOffset( 16 )]
        public uint HandlerLength;

        // if ( Flags & CorExceptionFlag.Filter == 0 )
        [FieldOffset( 20 )]
        public uint ClassToken;  // use this to get CLASS information

        // otherwise
        [FieldOffset( 20 )]
        public uint FilterOffset;
    }
}
