/*
 * Stores a 32-bit reference either as a raw token or as a number flagged by the top bit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct TaggedReference
{
    private uint value;
    /// <summary>
    /// Setting 0x80000000 marks the value as tagged, so number 7 becomes 0x80000007.
    /// </summary>
    public static void SetTagged( TaggedReference* self, ushort number ) { (*self).value = 0x80000000 | number; }
    public static void SetRaw( TaggedReference* self, uint token ) { (*self).value = token; }

}
