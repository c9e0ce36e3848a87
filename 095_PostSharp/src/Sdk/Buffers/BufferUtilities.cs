/*
 * Provides raw-memory copy, move, zero, fill, hash and compare helpers over unmanaged byte
 * pointers, plus array overloads that pin managed arrays and forward to the pointer versions. When
 * the OS environment variable reads Windows_NT, blocks larger than 16 bytes go to ntdll routines;
 * smaller blocks, other systems, or a missing entry point fall back to managed loops. Every
 * managed loop follows one pattern: 16-byte steps done as four int accesses, then the remainder
 * split by its 8, 4, 2 and 1 bits. The three availability flags are shared static state, cleared
 * for good the first time a native call throws EntryPointNotFoundException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Apart from the availability flags there is no state; no method checks bounds, so callers
    /// must make sure each pointer covers count bytes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class BufferUtilities
    {
        /// <summary>
        /// Block size of the managed loops and threshold for native calls: native routines run only
        /// when count exceeds it, so inputs of 16 bytes or less always take the managed path.
        /// FillMemory also uses it as a shift amount.
        /// </summary>
        private const int kernelMinSize = 16;
        /// <summary>
        /// Set in the static constructor and cleared by the catch blocks after a failed native
        /// lookup; CopyMemory and MoveMemory share this one flag.
        /// </summary>
        private static bool rtlMoveMemoryAvailable;
        private static bool rtlZeroMemoryAvailable;
        private static bool rtlCompareMemoryAvailable;

        [DllImport("ntdll.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe int RtlCompareMemory(byte* src1, byte* src2, int count);

        [DllImport("ntdll.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe void RtlMoveMemory(byte* target, byte* source, int count);

        [DllImport("ntdll.dll")]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe void RtlZeroMemory(byte* target, int count);

        /// <summary>
        /// All flags start true and are cleared together when the OS variable is not Windows_NT, so
        /// those runs never try to bind to ntdll.
        /// </summary>
        static BufferUtilities()
        {
            rtlMoveMemoryAvailable = true;
            rtlZeroMemoryAvailable = true;
            rtlCompareMemoryAvailable = true;

            if (Environment.GetEnvironmentVariable("OS") != "Windows_NT")
            {
                rtlZeroMemoryAvailable = false;
                rtlCompareMemoryAvailable = false;
                rtlMoveMemoryAvailable = false;
            }
        }

        /// <summary>
        /// Source comes first here, while the native routine takes the target first; the pointer
        /// overload swaps them.
        /// </summary>
        public static unsafe void CopyMemory( IntPtr source, IntPtr target, int count )
        {
            CopyMemory((byte*) source.ToPointer(), (byte*) target.ToPointer(), count);
        }

        public static unsafe void CopyMemory(byte* source, byte* target, int count)
        {
            // Example: count 40 with the flag set calls RtlMoveMemory; count 16 skips it and runs
            // the 16-byte loop once.
            if (count > kernelMinSize && rtlMoveMemoryAvailable)
            {
                try
                {
                    RtlMoveMemory(target, source, count);
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    // Later calls then skip the try block entirely; this call falls through to the
                    // managed copy below.
                    rtlMoveMemoryAvailable = false;
                }
            }

            byte* src = source;
            byte* dest = target;

            // The managed fallback always copies front to back; MoveMemory is the variant that
            // chooses direction by pointer order.
            CopyMemoryForward(src, dest, count);
        }

        /// <summary>
        /// Copies count bytes from low to high addresses. Example with count 27: one loop pass
        /// copies bytes 0 to 15 and leaves count 11; 11 has bits 8, 2 and 1 set, so 8 more bytes,
        /// then a short, then one byte follow, 27 in total.
        /// </summary>
        private static unsafe void CopyMemoryForward(byte* src, byte* dest, int count)
        {
            // The do/while tests only after its first pass, so this guard keeps counts below 16
            // out of the loop.
            if (count >= kernelMinSize)
            {
                do
                {
                    // We can only use ints because of alignment constraints.
                    ((int*) dest)[0] = ((int*) src)[0];
                    ((int*) dest)[1] = ((int*) src)[1];
                    ((int*) dest)[2] = ((int*) src)[2];
                    ((int*) dest)[3] = ((int*) src)[3];

                    dest += kernelMinSize;
                    src += kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);
            }

            // The remainder is below 16 here, so its bits 8, 4, 2 and 1 decompose it exactly and
            // each chunk runs at most once.
            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    ((int*) dest)[0] = ((int*) src)[0];
                    ((int*) dest)[1] = ((int*) src)[1];
                    dest += 8;
                    src += 8;
                }

                if ((count & 4) != 0)
                {
                    ((int*) dest)[0] = ((int*) src)[0];
                    dest += 4;
                    src += 4;
                }

                if ((count & 2) != 0)
                {
                    ((short*) dest)[0] = ((short*) src)[0];
                    dest += 2;
                    src += 2;
                }

                if ((count & 1) != 0)
                {
                    dest[0] = src[0];
                }
            }
        }

        /// <summary>
        /// Mirror of CopyMemoryForward: both pointers are first advanced past the end, then each
        /// step writes at negative indices before stepping back, so the highest bytes are copied
        /// first, which MoveMemory relies on when dest lies above src.
        /// </summary>
        private static unsafe void CopyMemoryBackward(byte* src, byte* dest, int count)
        {
            src += count;
            dest += count;

            if (count >= kernelMinSize)
            {
                do
                {
                    ((int*) dest)[-1] = ((int*) src)[-1];
                    ((int*) dest)[-2] = ((int*) src)[-2];
                    ((int*) dest)[-3] = ((int*) src)[-3];
                    ((int*) dest)[-4] = ((int*) src)[-4];
                    dest -= kernelMinSize;
                    src -= kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    ((int*) dest)[-1] = ((int*) src)[-1];
                    ((int*) dest)[-2] = ((int*) src)[-2];
                    dest -= 8;
                    src -= 8;
                }

                if ((count & 4) != 0)
                {
                    ((int*) dest)[-1] = ((int*) src)[-1];
                    dest -= 4;
                    src -= 4;
                }

                if ((count & 2) != 0)
                {
                    ((short*) dest)[-1] = ((short*) src)[-1];
                    dest -= 2;
                    src -= 2;
                }

                if ((count & 1) != 0)
                {
                    dest[-1] = src[-1];
                }
            }
        }


        /// <summary>
        /// Copy whose source and target ranges may overlap. The native path is taken exactly as in
        /// CopyMemory; otherwise pointer order picks the direction.
        /// </summary>
        public static unsafe void MoveMemory(byte* source, byte* target, int count)
        {
            if (rtlMoveMemoryAvailable && count > kernelMinSize)
            {
                try
                {
                    RtlMoveMemory(target, source, count);
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    rtlMoveMemoryAvailable = false;
                }
            }

            byte* src = source;
            byte* dest = target;

            // Example: source at 100, target at 104, 20 bytes: a forward copy would overwrite
            // source bytes 104 to 119 before reading them, so the backward copy starts from the
            // top. With target below source, a forward copy reads each byte before it is
            // overwritten.
            if (src < dest)
                CopyMemoryBackward(src, dest, count);
            else
                CopyMemoryForward(src, dest, count);
        }

        /// <summary>
        /// Uses RtlZeroMemory above 16 bytes when available, otherwise the same 16-byte then
        /// 8/4/2/1 pattern as the copy loops. A count of zero or less writes nothing.
        /// </summary>
        public static unsafe void ZeroMemory(byte* target, int count)
        {
            if (rtlZeroMemoryAvailable && count > kernelMinSize)
            {
                try
                {
                    RtlZeroMemory(target, count);
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    rtlZeroMemoryAvailable = false;
                }
            }

            byte* dest = target;

            if (count >= kernelMinSize)
            {
                do
                {
                    ((int*) dest)[0] = 0;
                    ((int*) dest)[1] = 0;
                    ((int*) dest)[2] = 0;
                    ((int*) dest)[3] = 0;

                    dest += kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    ((int*) dest)[0] = 0;
                    ((int*) dest)[1] = 0;
                    dest += 8;
                }

                if ((count & 4) != 0)
                {
                    ((int*) dest)[0] = 0;
                    dest += 4;
                }

                if ((count & 2) != 0)
                {
                    ((short*) dest)[0] = 0;
                    dest += 2;
                }

                if ((count & 1) != 0)
                {
                    dest[0] = 0;
                }
            }
        }

        /// <summary>
        /// Always managed; no native fill routine is declared. The byte is replicated into 16-bit
        /// and 32-bit patterns so each store writes several copies at once.
        /// </summary>
        public static unsafe void FillMemory(byte* target, int count, byte value)
        {
            // Example: value 0xAB gives shortValue 0xABAB, and shifting that left by 16 and OR-ing
            // it in again gives intValue 0xABABABAB.
            ushort shortValue = (ushort)(value << 8 | value);
            uint intValue = (uint)shortValue << kernelMinSize | shortValue;

            byte* dest = target;

            if (count >= kernelMinSize)
            {
                do
                {
                    ((int*)dest)[0] = (int)intValue;
                    ((int*)dest)[1] = (int)intValue;
                    ((int*)dest)[2] = (int)intValue;
                    ((int*)dest)[3] = (int)intValue;

                    dest += kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);

            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    ((int*)dest)[0] = (int)intValue;
                    ((int*)dest)[1] = (int)intValue;
                    dest += 8;
                }

                if ((count & 4) != 0)
                {
                    ((int*)dest)[0] = (int)intValue;
                    dest += 4;
                }

                if ((count & 2) != 0)
                {
                    ((short*)dest)[0] = (short)shortValue;
                    dest += 2;
                }

                if ((count & 1) != 0)
                {
                    dest[0] = value;
                }
            }
        }

        public static unsafe int HashMemory(IntPtr source, int count)
        {
            return BufferUtilities.HashMemory((byte*)source.ToPointer(), count);
        }

        /// <summary>
        /// The seed defaults to count, so identical leading bytes with different lengths start from
        /// different seeds.
        /// </summary>
        public static unsafe int HashMemory(byte* source, int count)
        {
            return HashMemory(source, count, count);
        }

        public static unsafe int HashMemory(IntPtr source, int count, int initialHashCode)
        {
            return BufferUtilities.HashMemory((byte*)source.ToPointer(), count, initialHashCode);
        }

        /// <summary>
        /// Folds the block into hash by repeating hash = hash * 8193 + chunk (written as (hash
        /// &lt;&lt; 13) + hash), reading ints, then a short and a byte for the tail, in the same
        /// 16/8/4/2/1 order as the copy loops. Overflow wraps in the default unchecked context.
        /// Example on little-endian memory, seed 3 and bytes 01 02 03: the short 0x0201 gives 3 *
        /// 8193 + 513 = 25092, then the byte gives 25092 * 8193 + 3 = 205578759.
        /// </summary>
        public static unsafe int HashMemory(byte* source, int count, int initialHashCode)
        {
            int hash = initialHashCode;
            byte* src = source;

            if (count >= kernelMinSize)
            {
                do
                {
                    hash = (hash << 13) + hash + ((int*)src)[0];
                    hash = (hash << 13) + hash + ((int*)src)[1];
                    hash = (hash << 13) + hash + ((int*)src)[2];
                    hash = (hash << 13) + hash + ((int*)src)[3];

                    src += kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    hash = (hash << 13) + hash + ((int*)src)[0];
                    hash = (hash << 13) + hash + ((int*)src)[1];
                    src += 8;
                }

                if ((count & 4) != 0)
                {
                    hash = (hash << 13) + hash + ((int*)src)[0];
                    src += 4;
                }

                if ((count & 2) != 0)
                {
                    hash = (hash << 13) + hash + ((short*)src)[0];
                    src += 2;
                }

                if ((count & 1) != 0)
                {
                    hash = (hash << 13) + hash + src[0];
                }
            }

            return hash;
        }

        /// <summary>
        /// Equal pointers return true without reading anything. Above 16 bytes RtlCompareMemory is
        /// used; it returns how many leading bytes match, so the ranges are equal exactly when that
        /// number equals count. The managed loop returns false at the first differing int, short or
        /// byte.
        /// </summary>
        public static unsafe bool CompareMemory(byte* left, byte* right, int count)
        {
            if (left == right)
                return true;

            if (rtlCompareMemoryAvailable && count > kernelMinSize)
            {
                try
                {
                    return RtlCompareMemory(left, right, count) == count;
                }
                catch (EntryPointNotFoundException)
                {
                    rtlCompareMemoryAvailable = false;
                }
            }

            byte* src1 = left;
            byte* src2 = right;

            if (count >= kernelMinSize)
            {
                do
                {
                    int dat1_1 = ((int*)src2)[0];
                    int dat1_2 = ((int*)src1)[0];
                    int dat2_1 = ((int*)src2)[1];
                    int dat2_2 = ((int*)src1)[1];
                    int dat3_1 = ((int*)src2)[2];
                    int dat3_2 = ((int*)src1)[2];
                    int dat4_1 = ((int*)src2)[3];
                    int dat4_2 = ((int*)src1)[3];

                    if (dat1_1 != dat1_2
                        || dat2_1 != dat2_2
                        || dat3_1 != dat3_2
                        || dat4_1 != dat4_2
                        )
                    {
                        return false;
                    }

                    src2 += kernelMinSize;
                    src1 += kernelMinSize;
                }
                while ((count -= kernelMinSize) >= kernelMinSize);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    int dat = ((int*)src2)[0];
                    int dat2 = ((int*)src1)[0];
                    int dat3 = ((int*)src2)[1];
                    int dat4 = ((int*)src1)[1];

                    if (
                        dat != dat2
                        || dat3 != dat4)
                    {
                        return false;
                    }

                    src2 += 8;
                    src1 += 8;
                }

                if ((count & 4) != 0)
                {
                    if (((int*)src2)[0] != ((int*)src1)[0])
                    {
                        return false;
                    }

                    src2 += 4;
                    src1 += 4;
                }

                if ((count & 2) != 0)
                {
                    if (((short*)src2)[0] != ((short*)src1)[0])
                    {
                        return false;
                    }

                    src2 += 2;
                    src1 += 2;
                }

                if ((count & 1) != 0)
                {
                    if (src2[0] != src1[0])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same reference or both null gives true, one null or different lengths gives false,
        /// otherwise the pinned contents are compared. Two empty arrays pin to null pointers (fixed
        /// on an empty array yields null), which the pointer overload's equal-pointer check reports
        /// as equal.
        /// </summary>
        public static unsafe bool CompareMemory(byte[] left, byte[] right)
        {
            if (left == right)
                return true;

            if (left == null && right == null)
                return true;

            if (left == null || right == null)
                return false;

            if (left.Length != right.Length)
                return false;

            fixed (byte* pLeft = left)
            {
                fixed (byte* pRight = right)
                {
                    return CompareMemory(pLeft, pRight, left.Length);
                }
            }
        }

        /// <summary>
        /// Copies count bytes into target starting at index; the array stays pinned only for the
        /// duration of the call.
        /// </summary>
        public static unsafe void CopyMemory(byte* source, byte[] target, int index, int count)
        {
            fixed (byte* pTarget = target)
            {
                CopyMemory(source, pTarget + index, count);
            }
        }

        /// <summary>
        /// Fills the whole target array, so source must provide target.Length bytes.
        /// </summary>
        public static unsafe void CopyMemory(byte* source, byte[] target)
        {
            fixed (byte* pTarget = target)
            {
                CopyMemory(source, pTarget, target.Length);
            }
        }

        /// <summary>
        /// Copies source.Length bytes; target must be at least as long as source.
        /// </summary>
        public static unsafe void CopyMemory(byte[] source, byte[] target)
        {
            fixed (byte* pSource = source)
            {
                fixed (byte* pTarget = target)
                {
                    CopyMemory(pSource, pTarget, source.Length);
                }
            }
        }

    }
}
