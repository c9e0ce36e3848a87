/*
 * The packed PDB 7.0 CodeView record: a signature, then the GUID and age that identify the
 * matching PDB. Pack=1 keeps it at 4+16+4 = 24 bytes with no padding.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming
#pragma warning disable CS1591
#pragma warning disable SA1600

namespace PostSharp.Sdk.Binary.NativeStructures
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    internal struct CodeViewInfoPdb70
    {
        public const uint SignatureValue = 0x53445352; // "RSDS"

        public uint CodeViewSignature;
        public Guid Guid;
        public uint Age;
    }
}
