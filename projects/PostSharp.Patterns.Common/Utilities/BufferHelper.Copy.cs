// The memory-copy routines that 095's BufferHelper (partial) calls and that no part holds.
using System;

namespace PostSharp.Patterns.Utilities
{
    unsafe static partial class BufferHelper
    {
        private static void ManagedMemoryCopy32( byte* destination, byte* source, uint length )
            => Buffer.MemoryCopy( source, destination, length, length );

        private static void ManagedMemoryCopy64( byte* destination, byte* source, uint length )
            => Buffer.MemoryCopy( source, destination, length, length );
    }
}
