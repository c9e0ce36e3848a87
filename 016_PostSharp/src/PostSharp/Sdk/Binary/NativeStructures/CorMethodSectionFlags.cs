/*
 * Bits of a method data section's first byte: the kind sits under KindMask, and format and
 * continuation flags sit above it.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    internal enum CorMethodSectionFlags : byte
    {
        Default = 0x00,
        ExceptionHandlingTable = 0x01,
        OptionalILTable = 0x02,
        KindMask = 0x3F, // Mask for the above.

        FatFormat = 0x40,
        MoreSections = 0x80,
    }
}
