/*
 * Exposes a BufferWriter as a write-only, non-seekable Stream, so Stream-based code can append
 * bytes at the writer's cursor.
 */
using System;
using System.IO;

namespace PostSharp.Sdk.Buffers
{
    internal class BufferWriterStream : Stream
    {
        private readonly BufferWriter bufferWriter;


        public BufferWriterStream( BufferWriter bufferWriter )
        {
            this.bufferWriter = bufferWriter;
        }

        /// <summary>
        /// Bytes already sit in the writer's memory, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            throw new NotSupportedException();
        }

        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException();
        }

        public override void SetLength( long value )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Forwards to BufferWriter.WriteBytes, which pins the array, reserves space as needed and
        /// advances the cursor by count.
        /// </summary>
        public override void Write( byte[] buffer, int offset, int count )
        {
            bufferWriter.WriteBytes( buffer, offset, count );
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// Length and Position both report the writer's Offset, the bytes written from the buffer
        /// start, so they always match.
        /// </summary>
        public override long Length => bufferWriter.Offset;

        public override long Position
        {
            get => bufferWriter.Offset;
            set => throw new NotSupportedException();
        }
    }
}
