/*
 * Owns a single SegmentedBufferWriter created with the holder, returns that same writer from every
 * GetBuffer call, and disposes it in Dispose.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Extensibility;

internal abstract class BufferHolder : IDisposable
{
    private readonly SegmentedBufferWriter writer = new SegmentedBufferWriter();

    public SegmentedBufferWriter GetBuffer() { return this.writer; }



    public void Dispose()
    {
        this.writer.Dispose();
    }
}
