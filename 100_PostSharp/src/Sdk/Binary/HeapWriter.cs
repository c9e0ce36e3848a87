/*
 * Base for heap writers: each owns one SegmentedBufferWriter, releases it on Dispose and counts as
 * empty until something is written; subclasses that pre-write bytes override IsEmpty.
 */
using System;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{

    internal abstract class HeapWriter : IDisposable
    {
        readonly SegmentedBufferWriter writer = new SegmentedBufferWriter();

        public SegmentedBufferWriter Writer { get { return this.writer; } }

        public void Dispose()
        {
            this.writer.Dispose();
        }

        public virtual bool IsEmpty
        {
            get
            {
                return this.Writer.Offset == 0;
            }
        }
    }
}
