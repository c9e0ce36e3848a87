/*
 * Writes each distinct GUID once into the heap buffer as 16 bytes and returns its 1-based index,
 * reusing that index when the same GUID is requested again.
 */
using System;
using PostSharp.Sdk.CodeModel.MetaData;
using PostSharp.Sdk.Utilities;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary
{
    internal sealed class GuidHeapWriter : HeapWriter
    {
        private readonly Dictionary<Guid, uint> entries = new Dictionary<Guid, uint>(1024);

        public uint GetGuid(Guid guid)
        {
            uint index;

            if (!this.entries.TryGetValue(guid, out index))
            {
                index = this.WriteGuid(guid);
                this.entries.Add(guid, index);
            }
            return index;
        }

        private unsafe uint WriteGuid(Guid guid)
        {
            // The index is 1-based: the first GUID, at offset 0, gets 1, and the one at offset 16
            // gets 2.
            uint index = (uint)(this.Writer.Offset/16 + 1);
            byte* buffer = this.Writer.Move(16);

            fixed (byte* guidBytes = guid.ToByteArray())
            {
                BufferUtilities.CopyMemory(guidBytes, buffer, 16);
            }

            return index;
        }

    }
}
