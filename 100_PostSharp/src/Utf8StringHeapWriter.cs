/*
 * Builds a UTF-8 string heap in a buffer: each distinct string is written once with a zero
 * terminator, and repeat requests return its cached offset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Sdk.Buffers;

internal sealed class Utf8StringHeapWriter : StringHeapBase
{
    private readonly Dictionary<string, uint> stringTable = new Dictionary<string, uint>(1024, StringComparer.Ordinal);

    /// <summary>
    /// The leading zero byte means the first stored string starts at offset 1.
    /// </summary>
    public Utf8StringHeapWriter()
    {
        ((BufferWriter) this.Writer).WriteByte(0);
    }

    public uint GetOffset(string textString)
    {
        if (!this.stringTable.TryGetValue(textString, out var offset))
        {
            offset = WriteString(textString);
            this.stringTable.Add(textString, offset);
        }

        return offset;
    }

    private unsafe uint WriteString(string textString)
    {
        fixed (char* text = textString)
        {
            var offset = (uint) ((BufferWriter) this.Writer).Offset;
            // Reserves the worst-case UTF-8 size plus one, but Move advances only by the bytes
            // actually encoded before the terminator is written.
            var byteSize = Encoding.UTF8.GetMaxByteCount(textString.Length) + 1;
            var bytes = ((BufferWriter) this.Writer).GetAddress(byteSize);
            var actualByteLength = Encoding.UTF8.GetBytes(text, textString.Length, bytes, byteSize);
            ((BufferWriter) this.Writer).Move(actualByteLength);
            ((BufferWriter) this.Writer).WriteByte(0);
            return offset;
        }
    }
}
