/*
 * The 64-bit form of the same reference: a tagged number sets bit 63, and a raw token is
 * zero-extended.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct TaggedReference64
{
    private ulong value;
    public static void SetTagged( TaggedReference64* self, ushort number ) { (*self).value = 0x8000000000000000 | number; }
    /// <summary>
    /// The upper 32 bits stay zero here, so a raw token never reads as tagged.
    /// </summary>
    public static void SetRaw( TaggedReference64* self, uint token ) { (*self).value = token; }

}
