/*
 * Mirrors the native GUID layout so COM can fill it through out parameters, and converts it to
 * System.Guid for use and printing.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct GUID
    {
        public uint Data1;

        public ushort Data2;

        public ushort Data3;

        /// <summary>
        /// Must hold exactly eight bytes; ToGuid hands it to the Guid constructor, which throws on
        /// null or any other length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

        /// <summary>
        /// Casts reinterpret bits, so Data1 0xFFFFFFFF becomes -1 yet yields the same Guid.
        /// </summary>
        public System.Guid ToGuid() { return new System.Guid((int)this.Data1, (short)this.Data2, (short)this.Data3, this.Data4); }

        public override string ToString()
        {
            return this.ToGuid().ToString();
        }
    }
}
