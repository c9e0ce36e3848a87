/*
 * Provides copy, move, zero, fill, hash and compare routines over unsafe byte pointers, with array
 * overloads that pin through fixed and forward to the pointer versions. Copy, move, zero and
 * compare first try the matching ntdll routine when the block exceeds 16 bytes and its static flag
 * is still set; otherwise, or when the entry point is missing, they fall back to managed loops.
 * Each managed loop has the same shape: 16-byte blocks of four ints while at least 16 bytes
 * remain, then the leftover under 16 bytes handled through its 8, 4, 2 and 1 bits. The three
 * static availability flags are the only shared state, and nothing in the class sets them back
 * once cleared.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Sdk.Buffers
{
    [SuppressUnmanagedCodeSecurity]
    public static class BufferUtilities
    {
        #region Win32 Functions
        /* We experienced that [X]RtlCopyMemory are much faster as soon as the buffer is >16 bytes.
         * So we copy first in 16-byte chunks and then go 4-bytes-by-4-bytes for the remaining
         * rest. */
 
        private const int kernelMinSize = 4 * sizeof(int);

        /// <summary>
        /// Each flag gates one native routine; a call clears its flag on
        /// EntryPointNotFoundException, so later calls go straight to the managed loop.
        /// </summary>
        private static bool rtlMoveMemoryAvailable = true;
        private static bool rtlZeroMemoryAvailable = true;
        private static bool rtlCompareMemoryAvailable = true;

        /// <summary>
        /// Runs once before first use; unless the OS environment variable equals Windows_NT, all
        /// three flags are cleared and ntdll is never tried.
        /// </summary>
        static BufferUtilities()
        {
            // Use the native functions only under Windows.
            if (Environment.GetEnvironmentVariable("OS") != "Windows_NT")
            {
                rtlZeroMemoryAvailable = false;
                rtlCompareMemoryAvailable = false;
                rtlMoveMemoryAvailable = false;
            }
        }


        /// <summary>
        /// RtlCompareMemory returns how many leading bytes match, so CompareMemory treats a result
        /// equal to count as equality.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint="RtlCompareMemory")]
        [SuppressUnmanagedCodeSecurity]
        unsafe private static extern int RtlCompareMemory(
            byte* src1, 
            byte* src2, 
            Int32 count );


        /// <summary>
        /// Wraps RtlMoveMemory.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint="RtlMoveMemory")]
        [SuppressUnmanagedCodeSecurity]
        unsafe private static extern void RtlMoveMemory(
            byte* target, 
            byte* source, 
            int count );

        /// <summary>
        /// Wraps RtlZeroMemory.
        /// </summary>
        /// <param name="target">Target memory. This method does <b>not</b> check nulls.</param>
        /// <param name="count">Number of bytes to erase.</param>
        [DllImport ("ntdll.dll", EntryPoint="RtlZeroMemory")]
        [SuppressUnmanagedCodeSecurity]
        unsafe private static extern void RtlZeroMemory(
            byte* target, 
            int count);

        #endregion

        /// <summary>
        /// Reinterprets both handles as byte pointers and forwards; the argument order is source
        /// then target, the reverse of the native routines.
        /// </summary>
        unsafe public static void CopyMemory( IntPtr source, IntPtr target, int count )
        {
            CopyMemory( (byte*) source, (byte*) target, count );
        }


        unsafe public static void CopyMemory( byte* source, byte* target, int count )
        {
            // Count must exceed kernelMinSize, so a 16-byte block goes through the managed loop
            // and a 17-byte block goes to RtlMoveMemory.
            if ( count > kernelMinSize && rtlMoveMemoryAvailable )
            {
                try
                {
                    RtlMoveMemory( target, source, count );
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    // Clearing the flag sends this and every later copy or move to the managed
                    // path; the current call then falls through to CopyMemoryForward below.
                    rtlMoveMemoryAvailable = false;
                }
            }

            byte* src = source, dest = target;

            CopyMemoryForward( src, dest, count );
        }


        /// <summary>
        /// Copies from low to high addresses. Worked count 27: the do-while copies one 16-byte
        /// block and leaves 11, which is 8 + 2 + 1, so the 8-, 2- and 1-byte steps run and the
        /// 4-byte step is skipped. A count of zero or less copies nothing.
        /// </summary>
        private unsafe static void CopyMemoryForward( byte* src, byte* dest, int count )
        {
            if ( count >= kernelMinSize )
            {
                // Entered only with at least 16 bytes; the loop condition subtracts before
                // testing, so count 32 runs exactly twice and leaves 0 for the tail.
                do 
                {
                    ((int*)dest)[0] = ((int*)src)[0];
                    ((int*)dest)[1] = ((int*)src)[1];
                    ((int*)dest)[2] = ((int*)src)[2];
                    ((int*)dest)[3] = ((int*)src)[3];
                    dest += kernelMinSize; src += kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }
            if ( count > 0 )
            {
                // The remainder is below 16 here, so its bits 8, 4, 2 and 1 add up to it exactly;
                // each step runs at most once, largest first, and advances both pointers past what
                // it wrote.
                if ( (count & 8) != 0 )
                {
                    ((int*)dest)[0] = ((int*)src)[0];
                    ((int*)dest)[1] = ((int*)src)[1];
                    dest += 2 * sizeof(int);  src += 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    ((int*)dest)[0] = ((int*)src)[0];        
                    dest += sizeof(int);  src += sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    ((short*)dest)[0] = ((short*)src)[0];
                    dest += sizeof(short);  src += sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    dest[0] = src[0];
                }
            }
        }

        /// <summary>
        /// Mirrors CopyMemoryForward from the top down: both pointers start one past the end and
        /// negative indexes reach the bytes just below them, so the highest bytes are copied first.
        /// </summary>
        private unsafe static void CopyMemoryBackward( byte* src, byte* dest, int count )
        {
            // After these two lines, src[-1] is the last source byte and dest[-1] the last target
            // byte.
            src += count;
            dest += count;

            if ( count >= kernelMinSize )
            {
                do 
                {
                    ((int*)dest)[-1] = ((int*)src)[-1];
                    ((int*)dest)[-2] = ((int*)src)[-2];
                    ((int*)dest)[-3] = ((int*)src)[-3];
                    ((int*)dest)[-4] = ((int*)src)[-4];
                    dest -= kernelMinSize; src -= kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }
            if ( count > 0 )
            {
                // The leftover bytes are the lowest of the range, taken from the top of what
                // remains down to the start.
                if ( (count & 8) != 0 )
                {
                    ((int*)dest)[-1] = ((int*)src)[-1];
                    ((int*)dest)[-2] = ((int*)src)[-2];
                    dest -= 2 * sizeof(int);  src -= 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    ((int*)dest)[-1] = ((int*)src)[-1];        
                    dest -= sizeof(int);  src -= sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    ((short*)dest)[-1] = ((short*)src)[-1];
                    dest -= sizeof(short);  src -= sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    dest[-1] = src[-1];
                }
            }
        }

        /// <summary>
        /// Unlike CopyMemory, this picks a direction for the managed fallback so overlapping ranges
        /// come out right.
        /// </summary>
        unsafe public static void MoveMemory( byte* source, byte* target, int count )
        {
            if ( rtlMoveMemoryAvailable && count > kernelMinSize )
            {
                try
                {
                    RtlMoveMemory( target, source, count );
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    rtlMoveMemoryAvailable = false;
                }
            }
      
            byte* src = source, dest = target;
            // When the target lies above the source, a forward copy would overwrite source bytes
            // before reading them. For example, moving 10 bytes from p to p + 4 forward writes p +
            // 4 while its old value is still to be read, so the copy starts from the end instead.
            // When the target is lower or equal, forward order reads each byte before overwriting
            // it.
            if ( src < dest )
            {
                CopyMemoryBackward( src, dest, count );
            }
            else
            {
                CopyMemoryForward( src, dest, count );
            }
        }


        /// <summary>
        /// Same native threshold and fallback as CopyMemory, storing zero ints, a short and a byte
        /// instead of copied values.
        /// </summary>
        unsafe public static void ZeroMemory( byte* target, int count )
        {
            if ( rtlZeroMemoryAvailable && count > kernelMinSize )
            {
                try
                {
                    RtlZeroMemory( target, count );
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    // Only the zeroing flag is cleared; copy and compare keep trying their own
                    // routines.
                    rtlZeroMemoryAvailable = false;
                }
            }
    
            byte* dest = target;
            if ( count >= kernelMinSize )
            {
                do 
                {
                    ((int*)dest)[0] = 0;
                    ((int*)dest)[1] = 0;
                    ((int*)dest)[2] = 0;
                    ((int*)dest)[3] = 0;
                    dest += kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }
            if ( count > 0 )
            {
                if ( (count & 8) != 0 )
                {
                    ((int*)dest)[0] = 0;
                    ((int*)dest)[1] = 0;
                    dest += 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    ((int*)dest)[0] = 0;
                    dest += sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    ((short*)dest)[0] = 0;
                    dest += sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    dest[0] = 0;
                }
            }
        }


        /// <summary>
        /// No native routine is tried here; every byte is written by the managed loop.
        /// </summary>
        unsafe public static void FillMemory( byte* target, int count, byte value )
        {
            // Replicates value into a 2-byte and then a 4-byte pattern so each wide store writes
            // value into every byte. For value 0xAB, increment is 0xABAB and int_increment is
            // 0xABABABAB.
            ushort increment = (ushort) ( ((int) value << 8) + value );
            uint int_increment = ((uint) increment << 16) + increment;
        
            byte* dest = target;
            if ( count >= kernelMinSize )
            {
                do 
                {
                    ((int*)dest)[0] = (int) int_increment;
                    ((int*)dest)[1] = (int) int_increment;
                    ((int*)dest)[2] = (int) int_increment;
                    ((int*)dest)[3] = (int) int_increment;
                    dest += kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }
            if ( count > 0 )
            {
                if ( (count & 8) != 0 )
                {
                    ((int*)dest)[0] = (int) int_increment;
                    ((int*)dest)[1] = (int) int_increment;
                    dest += 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    ((int*)dest)[0] = (int) int_increment;
                    dest += sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    ((short*)dest)[0] = (short) increment;
                    dest += sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    // The final odd byte takes value directly.
                    dest[0] = value;
                }
            }
        }


        /// <summary>
        /// Forwards to the pointer overload, which seeds the hash with count.
        /// </summary>
        public unsafe static int HashMemory( IntPtr source, int count )
        {
            return HashMemory( (byte*) source, count );
        }

        public unsafe static int HashMemory( byte* source, int count )
        {
            // Seeding with count makes equal byte runs of different lengths start from different
            // seeds.
            return HashMemory( source, count, count );
        }

        public unsafe static int HashMemory( IntPtr source, int count, int initialHashCode )
        {
            return HashMemory( (byte*) source, count, initialHashCode );
        }


        /// <summary>
        /// Folds the block in the same chunk order as the copy loops. Each step multiplies the
        /// running hash by 8193, because shifting left by 13 and adding the hash back is hash *
        /// 8192 + hash, then adds the next int, short or byte read in the machine's byte order.
        /// </summary>
        public unsafe static int HashMemory( byte* source, int count, int initialHashCode )
        {
            int hash = initialHashCode;

            byte* p = source;

            if ( count >= kernelMinSize )
            {
                do 
                {
                    hash = ((hash << 13) + hash) + ((int*)p)[0];
                    hash = ((hash << 13) + hash) + ((int*)p)[1];
                    hash = ((hash << 13) + hash) + ((int*)p)[2];
                    hash = ((hash << 13) + hash) + ((int*)p)[3];
                    p += kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }
            if ( count > 0 )
            {
                if ( (count & 8) != 0 )
                {
                    hash = ((hash << 13) + hash) + ((int*)p)[0];
                    hash = ((hash << 13) + hash) + ((int*)p)[1];
                    p += 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    hash = ((hash << 13) + hash) + ((int*)p)[0];
                    p += sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    // The short is widened to int with its sign, while the single byte below is
                    // widened without one.
                    hash = ((hash << 13) + hash) + ((short*)p)[0];
                    p += sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    hash = ((hash << 13) + hash) + p[0];
                }
            }

            // A count of zero or less returns initialHashCode unchanged.
            return hash;
        }


        /// <summary>
        /// Compares two memory regions.
        /// </summary>
        /// <param name="left">Left.</param>
        /// <param name="right">Right.</param>
        /// <param name="count">Number of bytes to compare.</param>
        /// <returns>True if <paramref name="left"/> and <paramref name="right"/>
        /// are equal.</returns>
        unsafe public static bool CompareMemory( byte* left, byte* right, int count )
        {
            // Pointers are equal.
            if (left == right)
            {
                // Same address means same content, so nothing is read; this also covers two null
                // pointers.
                return true;
            }

            if ( rtlCompareMemoryAvailable && count > kernelMinSize )
            {
                try
                {
                    return RtlCompareMemory( left, right, count ) == count;
                }
                catch (EntryPointNotFoundException)
                {
                    // The managed comparison below then handles this call and all later ones.
                    rtlCompareMemoryAvailable = false;
                }
            }

            byte *p1, p2;

            // Comparison.
            p1 = left; p2 = right;

            if ( count >= kernelMinSize )
            {
                do 
                {
                    // Loads all four int pairs of the block before testing, and returns false at
                    // the first block holding any difference without reading further.
                    int right0 = ((int*)p2)[0];
                    int left0 = ((int*)p1)[0];
                    int right1 = ((int*)p2)[1];
                    int left1 = ((int*)p1)[1];
                    int right2 = ((int*)p2)[2];
                    int left2 = ((int*)p1)[2];
                    int right3 = ((int*)p2)[3];
                    int left3 = ((int*)p1)[3];


                    if (right0 != left0 || right1 != left1 || right2 != left2 || right3 != left3)
                    {
                        return false;
                    }

                    p2 += kernelMinSize;
                    p1 += kernelMinSize;
                }
                while ( (count -= kernelMinSize) >= kernelMinSize );
            }

            // The tail runs like the copy tail; a mismatch in any piece ends the comparison.
            if ( count > 0 )
            {
                if ( (count & 8) != 0 )
                {
                    int right0 = ((int*)p2)[0];
                    int left0 = ((int*)p1)[0];
                    int right1 = ((int*)p2)[1];
                    int left1 = ((int*)p1)[1];
                    if (right0 != left0 || right1 != left1)
                    {
                        return false;
                    }
                    p2 += 2 * sizeof(int);
                    p1 += 2 * sizeof(int);
                }
                if ( (count & 4) != 0 )
                {
                    if (((int*)p2)[0] != ((int*)p1)[0])
                    {
                        return false;
                    }
                    p2 += sizeof(int);
                    p1 += sizeof(int);
                }
                if ( (count & 2) != 0 )
                {
                    if (((short*)p2)[0] != ((short*)p1)[0])
                    {
                        return false;
                    }
                    p2 += sizeof(short);
                    p1 += sizeof(short);
                }
                if ( (count & 1) != 0 )
                {
                    if (p2[0] != p1[0])
                    {
                        return false;
                    }
                }
            }

            // Reached only when every block and tail piece matched, including when count is zero
            // or less.
            return true;
        }

        public unsafe static bool CompareMemory( byte[] left, byte[] right )
        {
            // Also returns true when both arrays are null.
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            // Lengths must match before pinning, because the pointer comparison below uses
            // left.Length for both.
            if (left.Length != right.Length)
            {
                return false;
            }

            // For two empty arrays, fixed yields a null pointer for both, so the pointer overload
            // returns true at its equality check.
            fixed (byte* pLeft = left)
            {
                fixed (byte* pRight = right)
                {
                    return CompareMemory(pLeft, pRight, left.Length);
                }
            }
        }

        /// <summary>
        /// Pins target and writes count bytes starting at target[index]; the caller must keep index
        /// + count within the array, since the offset pointer is used as given.
        /// </summary>
        unsafe public static void CopyMemory( byte* source, byte[] target, int index, int count )
        {
            fixed( byte* pTarget = target )
            {
                CopyMemory( source, pTarget + index, count );
            }
        }

        /// <summary>
        /// Copies target.Length bytes, so source must hold at least that many.
        /// </summary>
        unsafe public static void CopyMemory( byte* source, byte[] target )
        {
            fixed (byte* pTarget = target)
            {
                CopyMemory( source, pTarget, target.Length );
            }
        }

        /// <summary>
        /// Copies source.Length bytes into the start of target, which must be at least as long.
        /// </summary>
        unsafe public static void CopyMemory( byte[] source, byte[] target )
        {
            fixed (byte* pSource = source)
            {
                fixed (byte* pTarget = target)
                {
                    CopyMemory( pSource, pTarget, source.Length );
                }
            }
        }

    }
}
