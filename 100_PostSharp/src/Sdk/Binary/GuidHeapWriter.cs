using System;
using System.Collections.Generic;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{
    internal sealed unsafe class GuidHeapWriter : HeapWriter
    {
        public ManagedBufferSegment GetGuidSegment(uint guidToken)
        {
            // 1 is the base. Each GUID takes 16 bytes.
            return this.Writer.GetSegment((int)(guidToken - 1) * 16, 16);
        }

        readonly Dictionary<Guid, UInt32> entries = new Dictionary<Guid, UInt32>(1024);

        /// <summary>
        /// Appends a new <see cref="Guid"/> into the current <see cref="GuidHeapWriter"/>.
        /// </summary>
        public uint GetGuid(Guid guid)
        {
            uint guidToken;
            if (!this.entries.TryGetValue(guid, out guidToken))
            {
                guidToken = this.WriteGuid(guid);
                this.entries.Add(guid, guidToken);
            }

            return guidToken;
        }
        
        uint WriteGuid(Guid guid)
        {
            // We need to return index + 1 (never zero).
            uint guidIndex = (uint)this.Writer.Offset / 16 + 1;

            byte* pGuid = this.Writer.Move(16);
            BufferUtilities.CopyMemory((byte*)&guid, pGuid, 16);
            return guidIndex;
        }     
    }
}
