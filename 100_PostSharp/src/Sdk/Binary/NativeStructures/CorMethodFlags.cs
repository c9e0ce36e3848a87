/*
 * Method body header flags. FormatMask isolates the low three bits that hold the format, where
 * both 0x2 and 0x6 mean tiny.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
    internal enum CorMethodFlags : int
    {
        InitLocals = 0x10,
        MoreSections = 0x8,
        CompressedIL = 0x40,

        FormatMask = 0x7,
        TinyFormat = 0x2,
        SmallFormat = 0x0,
        FatFormat = 0x3,
        TinyFormatOdd = 0x6,
    }
}
