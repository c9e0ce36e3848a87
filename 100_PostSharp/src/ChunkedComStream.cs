/*
 * Stores a growable in-memory byte stream as a list of fixed-size chunks and exposes it through
 * IUnsafeComStream, where pointer-based Read, Write and Seek share one position and one logical
 * length. Write allocates chunks on demand. Seek and SetSize can move the length past the
 * allocated chunks, and Read, WriteChunksTo and GetSegments all treat such unallocated ranges as
 * zero bytes. Once the stream is filled through the COM interface, a caller drains it with
 * WriteChunksTo into a .NET Stream, or with GetSegments as array segments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

internal sealed class ChunkedComStream : IUnsafeComStream
{
    /// <summary>
    /// Every chunk is allocated at exactly this size, so position / chunkSize picks the chunk and
    /// position % chunkSize gives the offset within it.
    /// </summary>
    private readonly int chunkSize;

    private int position;

    private int length;

    private readonly List<byte[]> chunks = new List<byte[]>();


    public ChunkedComStream( int chunkSize = 32 * 1024 )
    {
        this.chunkSize = chunkSize;
    }

    /// <summary>
    /// Writes the content of the current stream to an output stream.
    /// </summary>
    /// <param name="outputStream">Output stream.</param>
    public void WriteChunksTo( Stream outputStream )
    {
        // A seekable target is first sized to its current position plus this.length; a target that
        // cannot seek simply grows as it is written.
        if (outputStream.CanSeek)
        {
            outputStream.SetLength(( outputStream.Position + this.length ));
        }

        var chunkIndex = 0;
        var remaining = this.length;

        while (remaining > 0)
        {
            int count;

            // Chunks are full-size arrays, so only the last chunk used is cut short by remaining;
            // once chunks run out, the rest of the length is written as zero bytes.
            if (chunkIndex < this.chunks.Count)
            {
                var chunk = this.chunks[chunkIndex];
                count = Math.Min(chunk.Length, remaining);
                outputStream.Write(chunk, 0, count);
                chunkIndex++;
            }
            else
            {
                count = remaining;

                for (var i = 0; i < count; ++i)
                {
                    outputStream.WriteByte(0);
                }
            }

            remaining -= count;
        }
    }

    /// <summary>
    /// Output the content of the stream as a sequence of <see cref="T:System.ArraySegment&lt;byte&gt;"/>.
    /// </summary>
    public IEnumerable<ArraySegment<byte>> GetSegments()
    {
        var length = this.length;

        // Example with chunkSize 4, length 10 and two chunks: two 4-byte segments come from the
        // chunks, then one new 2-byte zero array covers the tail; length is captured when
        // enumeration starts.
        for (var i = 0; length > 0; i++)
        {
            var bytes = (i < this.chunks.Count) ? this.chunks[i] : new byte[length];
            var l = Math.Min(bytes.Length, length);
            yield return new ArraySegment<byte>( bytes, 0, l );
            length -= l;
        }
    }

    unsafe void IUnsafeComStream.Read(byte* buffer, Int32 count, Int32* bytesRead)
    {
        // Example with chunkSize 32768: position 40000 gives chunk 1 at offset 7232, so a
        // 30000-byte read copies 25536 bytes up to that chunk's end, then 4464 bytes from chunk 2.
        var position = this.position;
        var chunkIndex = position / this.chunkSize;
        var offset = position % this.chunkSize;
        var bufferOffset = 0;
        var read = 0;

        for (;;)
        {
            // Each pass is capped by the bytes left before length, the bytes still requested and
            // the room left in the chunk; reading at the end yields 0 bytes.
            var size = Math.Min(this.length - position, Math.Min(count, this.chunkSize - offset));

            if (size == 0)
            {
                break;
            }

            if (chunkIndex < this.chunks.Count)
            {
                Marshal.Copy(this.chunks[chunkIndex], offset, (IntPtr)( buffer + bufferOffset ), size);
            }
            else
            {
                ClearBytes(buffer + bufferOffset, size);
            }

            read += size;
            position += size;
            count -= size;
            bufferOffset += size;
            chunkIndex++;
            offset = 0;
        }

        this.position = position;

        if (bytesRead != null)
        {
            *bytesRead = read;
        }
    }

    private static unsafe void ClearBytes(
    byte* p, // dest
                          int i_cb) // count
    {
        byte* pb = p;
        while (i_cb-- > 0)
        {
            *pb++ = 0;
        }
    }

    /// <summary>
    /// A negative target clamps to 0, and moving past the end raises length, so seeking beyond the
    /// end and then reading yields zeros.
    /// </summary>
    private int SetPosition( int newPosition )
    {
        if (newPosition < 0)
        {
            newPosition = 0;
        }

        this.position = newPosition;

        if (newPosition > this.length)
        {
            this.length = newPosition;
        }

        return newPosition;
    }

    unsafe void IUnsafeComStream.Seek(Int64 offset, Int32 origin, Int64* newPosition)
    {
        int result;

        switch (origin)
        {
            // Origins 0, 1 and 2 count from the start, the current position and the logical end;
            // any other origin throws ArgumentException.
            case 0:
                result = this.SetPosition(((Int32)offset ));
                break;
            case 1:
                result = this.SetPosition(( this.position + ( Int32 ) offset ));
                break;
            case 2:
                result = this.SetPosition(( this.length + ( Int32 ) offset ));
                break;
            default:
                throw new ArgumentException(string.Format("{0} ({1}) is invalid.", "origin", origin), "origin");
        }

        if (newPosition != null)
        {
            *newPosition = result;
        }
    }

    void IUnsafeComStream.SetSize(Int64 newSize)
    {
        this.length = (Int32)newSize;
    }

    void IUnsafeComStream.Stat(out STATSTG statistics, Int32 flags)
    {
        // Only cbSize is set; flags is ignored and the other STATSTG fields keep their default
        // values.
        statistics = new STATSTG { cbSize = this.length };
    }

    unsafe void IUnsafeComStream.Write(byte* buffer, Int32 count, Int32* bytesWritten)
    {
        var position = this.position;
        var chunkIndex = position / this.chunkSize;
        var offset = position % this.chunkSize;
        var written = 0;

        for (;;)
        {
            var size = Math.Min(count, this.chunkSize - offset);

            if (size == 0)
            {
                break;
            }

            // Writing past the allocated chunks first appends zeroed chunks for any gap, so a seek
            // beyond the end leaves zeros between the old data and the new.
            while (( chunkIndex >= this.chunks.Count ))
            {
                this.chunks.Add(new byte[this.chunkSize]);
            }

            Marshal.Copy(( IntPtr )( buffer + written ), this.chunks[chunkIndex], offset, size);
            written += size;
            count -= size;
            ++chunkIndex;
            offset = 0;
        }

        this.SetPosition(( position + written ));

        if (bytesWritten != null)
        {
            *bytesWritten = written;
        }
    }

    void IUnsafeComStream.Commit(Int32 flags)
    {
    }

    void IUnsafeComStream.Clone(out IStream clone)
    {
        throw new NotSupportedException();
    }

    unsafe void IUnsafeComStream.CopyTo(IStream target, Int64 count, Int32* bytesRead, Int32* bytesWritten)
    {
        throw new NotSupportedException();
    }

    void IUnsafeComStream.__nbd865113b0676b5895cb1de0(Int64 offset, Int64 count, Int32 lockType)
    {
        throw new NotSupportedException();
    }

    void IUnsafeComStream.Revert()
    {
        throw new NotSupportedException();
    }

    void IUnsafeComStream.__n5828b9eaf76d0ea771dd27c7(Int64 offset, Int64 count, Int32 lockType)
    {
        throw new NotSupportedException();
    }
}
