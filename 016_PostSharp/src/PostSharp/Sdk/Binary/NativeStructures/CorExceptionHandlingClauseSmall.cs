/*
 * Maps a 12-byte small exception clause. The offsets are explicit because HandlerOffset sits at
 * odd offset 5, where sequential layout would insert padding. Offsets must fit in 16 bits and
 * lengths in 8, so larger ranges need the fat clause. ClassToken and FilterOffset share offset 8.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    /// <summary>
    /// Exception handling clause of the small format.
    /// </summary>
    [StructLayout( LayoutKind.Explicit, Size = 12 )]
    internal struct CorExceptionHandlingClauseSmall
    {
        [FieldOffset( 0 )]
        public ushort Flags;

        [FieldOffset( 2 )]
        public ushort TryOffset;

        [FieldOffset( 4 )]
        public byte TryLength;

        [FieldOffset( 5 )]
        public ushort HandlerOffset;

        [FieldOffset( 7 )]
        public byte HandlerLength;

        [FieldOffset( 8 )]
        public uint ClassToken;

        [FieldOffset( 8 )]
        public uint FilterOffset;
    }
}
