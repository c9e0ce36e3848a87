/*
 * Leading eight bytes of a CodeView debug record, read with no padding: a signature to compare
 * with SignatureValue, then an offset.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CodeViewHeader
    {
        /// <summary>
        /// 'R' is the lowest byte, so in little-endian file order the four bytes read R, S, D, S.
        /// </summary>
        public const uint SignatureValue = (uint) 'S' << 24 | (uint) 'D' << 16 | (uint) 'S' << 8 | (uint) 'R';

        public uint Signature;
        public uint Offset;
    }
}
