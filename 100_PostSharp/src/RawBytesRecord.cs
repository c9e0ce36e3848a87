/*
 * Wraps a byte array as a record tagged with RecordIds.RawBytes; its content is that array,
 * written unchanged.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Runtime.CompilerServices;

internal class RawBytesRecord : Record
{
    private readonly byte[] content;

    public RawBytesRecord(byte[] content)
    {
        this.content = content;
    }

    public byte[] GetContent()
    {
        return this.content;
    }

    [SpecialName]
    public override Guid GetRecordId()
    {
        return RecordIds.RawBytes;
    }
    public override void WriteContent( BufferWriter writer )
    {
        // The stored array is written as is, with no length prefix or terminator added here.
        writer.WriteBytes(this.GetContent());
    }
}
