/*
 * Writes one 32-bit PE import lookup entry through a pointer: SetOrdinal sets the high flag bit
 * and stores the ordinal below it, while SetName stores a name RVA.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct ImportLookup32
    {
        private uint data;

        public static unsafe void SetOrdinal( ImportLookup32* importLookup32, ushort ordinal )
        {
            importLookup32->data = 0x80000000 | (uint) ordinal;
        }

        public static unsafe void SetName( ImportLookup32* importLookup32, uint nameRva )
        {
            importLookup32->data = nameRva;
        }
    }
}
