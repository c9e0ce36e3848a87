/*
 * Wraps a byte array as a record deriving from ay, identified by az.bcf, whose bytes WriteContent
 * passes to the writer unchanged.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Runtime.CompilerServices;

internal class RawBytesRecord : ay
{
    private readonly byte[] content;

    public RawBytesRecord(byte[] content)
    {
        // The array is kept by reference, so changes made by the caller afterwards alter what is
        // written.
        this.content = content;
    }

    public byte[] GetContent()
    {
        return this.content;
    }

    [SpecialName]
    public override Guid GetRecordId()
    {
        return az.bcf;
    }
    public override void WriteContent( BufferWriter writer )
    {
        writer.WriteBytes(this.GetContent());
    }
}
