/*
 * Fills a segment's slice of its backing array from a stream; the returned count may be below the
 * segment length.
 */
using System.IO;

namespace PostSharp.Sdk.Buffers
{
    internal static class ManagedBufferExtensions
    {
        public static int Read( this Stream stream, ManagedBufferSegment destination )
        {
            return stream.Read( destination.Buffer.Array, destination.Offset, destination.Length );
        }
    }
}
