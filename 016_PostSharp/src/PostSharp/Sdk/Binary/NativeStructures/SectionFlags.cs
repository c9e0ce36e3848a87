/*
 * PE section characteristic bits. The type is uint because IMAGE_SCN_MEM_WRITE (0x80000000)
 * exceeds int. Most members are single bits that can be combined with OR, but the ALIGN members
 * are not.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    internal enum SectionFlags : uint
    {
        IMAGE_SCN_TYPE_NO_PAD = 8,
        IMAGE_SCN_CNT_CODE = 32,
        IMAGE_SCN_CNT_INITIALIZED_DATA = 0x40,
        IMAGE_SCN_CNT_UNINITIALIZED_DATA = 0x80,
        IMAGE_SCN_LNK_INFO = 0x200,
        IMAGE_SCN_LNK_REMOVE = 0x800,
        IMAGE_SCN_LNK_COMDAT = 0x1000,
        IMAGE_SCN_GPREL = 0x8000,
        IMAGE_SCN_MEM_16BIT = 0x20000,
        /// <summary>
        /// ALIGN values are a 4-bit field in bits 20–23, where value n means 2^(n-1) bytes; for
        /// example, 0x500000 gives 16 bytes. Mask with 0xF00000 and compare for equality, because
        /// ORing 0x100000 with 0x200000 yields 0x300000, which is 4 bytes.
        /// </summary>
        IMAGE_SCN_ALIGN_1BYTES = 0x100000,
        IMAGE_SCN_ALIGN_2BYTES = 0x200000,
        IMAGE_SCN_ALIGN_4BYTES = 0x300000,
        IMAGE_SCN_ALIGN_8BYTES = 0x400000,
        IMAGE_SCN_ALIGN_16BYTES = 0x500000,
        IMAGE_SCN_ALIGN_32BYTES = 0x600000,
        IMAGE_SCN_ALIGN_64BYTES = 0x700000,
        IMAGE_SCN_ALIGN_128BYTES = 0x800000,
        IMAGE_SCN_ALIGN_256BYTES = 0x900000,
        IMAGE_SCN_ALIGN_512BYTES = 0xA00000,
        IMAGE_SCN_ALIGN_1024BYTES = 0xb00000,
        IMAGE_SCN_ALIGN_2048BYTES = 0xC00000,
        IMAGE_SCN_ALIGN_4096BYTES = 0xD00000,
        IMAGE_SCN_ALIGN_8192BYTES = 0xE00000,
        IMAGE_SCN_LNK_NRELOC_OVFL = 0x1000000,
        IMAGE_SCN_MEM_DISCARDABLE = 0x2000000,
        IMAGE_SCN_MEM_NOT_CACHED = 0x4000000,
        IMAGE_SCN_MEM_NOT_PAGED = 0x8000000,
        /// <summary>
        /// The high bits give memory attributes such as shared, execute, read and write.
        /// </summary>
        IMAGE_SCN_MEM_SHARED = 0x10000000,
        IMAGE_SCN_MEM_EXECUTE = 0x20000000,
        IMAGE_SCN_MEM_READ = 0x40000000,
        IMAGE_SCN_MEM_WRITE = 0x80000000,
    };
}
