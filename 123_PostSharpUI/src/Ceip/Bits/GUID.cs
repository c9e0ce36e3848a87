/*
 * Mirrors the unmanaged GUID layout so it can be marshaled, and converts it to a managed Guid for
 * use and display.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.UI.Ceip.Bits
{
    // ReSharper disable InconsistentNaming
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct GUID
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        /// <summary>
        /// Marshaled inline as exactly eight bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
        public byte[] Data4;

        public Guid ToGuid()
        {
            // The casts keep the bits unchanged; the Guid constructor throws unless Data4 holds
            // eight bytes.
            return new Guid((int)this.Data1, (short)this.Data2, (short)this.Data3, this.Data4);
        }

        public override string ToString()
        {
            return this.ToGuid().ToString();
        }
    }
}
