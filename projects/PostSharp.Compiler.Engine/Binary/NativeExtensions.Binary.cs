using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// <see cref="NativeExtensions.SetCompressedUInt32"/> as the module writer calls it, on the address.
    /// </summary>
    internal static class NativeAddressExtensions
    {
        public static void SetCompressedUInt32( this IntPtr address, uint value, int size ) => NativeExtensions.SetCompressedUInt32( address, value, size );
    }
}
