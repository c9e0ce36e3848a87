using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A pinned managed byte buffer, seen through its address.
    /// </summary>
    internal interface IManagedBuffer : IDisposable
    {
        IntPtr Address { get; }

        int Length { get; }

        ManagedBufferSegment GetSegment( int offset, int size );

        byte[] ToArray();

        ManagedBufferSegment ToSegment();
    }
}
