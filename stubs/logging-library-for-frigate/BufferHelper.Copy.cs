// Stands in for the memory-copy routines of the logging library's BufferHelper (PostSharp.Patterns.Utilities), which
// no part holds, until the logging library builds; the log-file project then references it and drops this folder.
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
