/*
 * Two-byte length prefix of a resource directory string name; the name's characters follow it.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct ResourceDirectoryEntryName
    {
        private short lenght;
    }
}
