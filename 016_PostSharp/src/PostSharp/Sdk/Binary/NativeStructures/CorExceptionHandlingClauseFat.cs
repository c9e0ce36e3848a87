/*
 * Maps a 24-byte fat exception clause as six 4-byte fields at explicit offsets. ClassToken and
 * FilterOffset overlay each other at offset 20, so writing one overwrites the other. Clauses with
 * the Filter bit of CorExceptionFlag use FilterOffset, and typed catch clauses use ClassToken.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    /// <summary>
    /// Exception handling clause of the "fat" format.
    /// </summary>
    [StructLayout( LayoutKind.Explicit, Size = 24 )]
    internal struct CorExceptionHandlingClauseFat
    {
        [FieldOffset( 0 )]
        public uint Flags;

        [FieldOffset( 4 )]
        public uint TryOffset;

        [FieldOffset( 8 )]
        public uint TryLength;

        [FieldOffset( 12 )]
        public uint HandlerOffset;

        [FieldOffset( 16 )]
        public uint HandlerLength;

        [FieldOffset( 20 )]
        public uint ClassToken;

        [FieldOffset( 20 )]
        public uint FilterOffset;
    }
}
