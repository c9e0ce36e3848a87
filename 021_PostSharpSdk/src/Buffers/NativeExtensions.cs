using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Native memory extension members.
    /// </summary>
    public static class NativeExtensions
    {
        /// <summary>
        /// Maximal (inclusive) value for <see cref="GetCompressedInteger(System.UInt32)"/>.
        /// </summary>
        public const uint MaxCompressedInteger = 0x1FFFFFFF;


        /// <summary>
        /// Compress an <see cref="UInt32"/> value to a 32-bits, 16-bits or 8-bits value,
        /// depending on the value to compress.
        /// </summary>
        /// <param name="value">Value to compress.</param>
        /// <returns>Compressed value.</returns>
        public static uint GetCompressedInteger(uint value)
        {
            if (value <= Byte.MaxValue >> 1)
            {
                // 0x7F
                return (byte)value;
            }
            else if (value <= UInt16.MaxValue >> 2)
            {
                // 0x3FFF
                return ChangeEndiannessUInt16((ushort)(0x8000 | value));
            }
            else
            {
                return ChangeEndiannessUInt32(0xC0000000 | value);
            }
        }

        /// <summary>
        /// Compress an <see cref="UInt32"/> value to a 32-bits, 16-bits or 8-bits value,
        /// depending on the requested size.
        /// </summary>
        /// <param name="value">Value to compress.</param>
        /// <param name="size">Allowed values are 1, 2, or 4.</param>
        /// <returns>Compress integer.</returns>
        public static uint GetCompressedInteger(uint value, int size)
        {
            switch (size)
            {
                case 1:
                    return (byte)value;
                case 2:
                    return ChangeEndiannessUInt16((ushort)(0x8000 | value));

                case 4:
                    return ChangeEndiannessUInt32(0xC0000000 | value);
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
        }

        /// <summary>
        /// Gets the size required to store a given compressed integer.</summary>
        /// <param name="value">Value to compress.</param>
        /// <returns>1, 2 or 4.</returns>
        public static int GetCompressedIntegerSize(uint value)
        {
            if (value <= Byte.MaxValue >> 1)
            {
                return 1;
            }
            else if (value <= UInt16.MaxValue >> 2)
            {
                return 2;
            }
            else
            {
                return 4;
            }
        }

        unsafe public static void SetCompressedInteger(IntPtr address, uint value, int size)
        {
            if (size == 0)
            {
                size = GetCompressedIntegerSize(value);
            }

            switch (size)
            {
                case 1:
                    *((byte*)address) = (byte)GetCompressedInteger(value, 1);
                    break;
                case 2:
                    *((ushort*)address) = (ushort)GetCompressedInteger(value, 2);
                    break;
                case 4:
                    *((int*)address) = (int)GetCompressedInteger(value, 4);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
        }

        public unsafe static IntPtr AddBytes(this IntPtr pointer, long bytes)
        {
            return (IntPtr)((byte*)pointer + bytes);
        }

        public unsafe static IntPtr AddBytes(void* pointer, long bytes)
        {
            return (IntPtr)((byte*)pointer + bytes);
        }

        #region Endianness

        public static uint ChangeEndiannessUInt32(uint i)
        {
            return
                ((i & 0xFF000000) >> 24) |
                ((i & 0x00FF0000) >> 8) |
                ((i & 0x0000FF00) << 8) |
                ((i & 0x000000FF) << 24);
        }

        public static ushort ChangeEndiannessUInt16(ushort i)
        {
            return (ushort)
                (((i & 0xFF00) >> 8) |
                ((i & 0x00FF) << 8));
        }
        #endregion

        internal static uint Align(uint value, uint alignment)
        {
            uint remainder = value % alignment;
            if (remainder != 0)
            {
                value += alignment - remainder;
            }
            return value;
        }
    }
}
