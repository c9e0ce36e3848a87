/*
 * Declares a generic callback that writes one declaration of type T through a
 * SegmentedBufferWriter.
 */
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{
    internal delegate void WriteBlobHeapCallback<T>( SegmentedBufferWriter writer, T declaration );
}
