/*
 * Writes one 64-bit PE import lookup entry through a pointer: SetOrdinal sets the top flag bit and
 * stores the ordinal in the low bits, while SetName stores a 32-bit name RVA.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct ImportLookup64
    {
        private ulong data;

        public static unsafe void SetOrdinal( ImportLookup64* importLookup64, ushort ordinal )
        {
           importLookup64->data = 0x8000000000000000 | (ulong) ordinal;
        }

        public static unsafe void SetName( ImportLookup64* importLookup64, uint nameRva )
        {
            importLookup64->data = nameRva;
        }
    }
}
