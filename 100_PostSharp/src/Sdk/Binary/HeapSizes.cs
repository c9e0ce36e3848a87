/*
 * Byte-sized flags marking which metadata heaps (string, GUID, blob) use wide indexes.
 */
using System;

namespace PostSharp.Sdk.Binary
{
    [Flags]
    internal enum HeapSizes : byte
    {
        None = 0,
        LargeString = 1,
        LargeGuid = 2,
        LargeBlob = 4,
        AllLarge = LargeString | LargeGuid | LargeBlob,
    }
}
