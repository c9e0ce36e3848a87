/*
 * Mirrors the PE signature and the COFF file header in a sequential layout with no padding, so it
 * can be read or written directly through a pointer; Machine exposes the raw 16-bit field as
 * ImageFileMachine.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Binary.CilAssembler;

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct NtHeader
    {
        public const uint SignatureValue = 0x4550; // "PE"

        public uint Signature; // 'PE\0\0'
        private ushort machine;
       
        public ImageFileMachine Machine
        {
            get { return (ImageFileMachine) machine; }
            set { machine = (ushort) value; }
        }

        public ushort NumberOfSections;

        public uint Timestamp;
        public uint SymbolTablePointer;
        public uint NumberOfSymbols;
        public ushort OptionalHeaderSize;
        public ImageFileCharacteristics Characteristics;
    }
}
