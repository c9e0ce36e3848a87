namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    /// <summary>
    /// First byte of a method header.
    /// </summary>
    internal enum CorMethodFlags
    {
        /// <summary>
        /// Only valid with the fat header; tiny headers cannot carry this flag.
        /// </summary>
        InitLocals = 0x0010,
        MoreSections = 0x0008,
        CompressedIL = 0x0040,
        /// <summary>
        /// Only the low bits select the format; compare (flags &amp; FormatMask) against the format
        /// values below, not the raw byte.
        /// </summary>
        FormatMask = 0x0007,
        TinyFormat = 0x0002,
        SmallFormat = 0x0000,
        FatFormat = 0x0003,
        /// <summary>
        /// Tiny headers use just the low two bits for the format, so a code size that sets bit 2
        /// yields 0x6. This value must also be treated as tiny.
        /// </summary>
        TinyFormatOdd = 0x0006,
    }
}
