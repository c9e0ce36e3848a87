/*
 * Copies, hashes, compares and zeroes raw memory through pointers. Hashing, comparing and zeroing
 * share one pattern: a loop over whole 16-byte blocks, then the leftover 0 to 15 bytes split by
 * their 8, 4, 2 and 1 bits, so each byte is handled once without a byte-by-byte loop. Copying
 * picks a routine by pointer size. Callers must pass pointers with at least count bytes readable
 * or writable, since nothing here checks bounds.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using System;
    using System.Runtime.CompilerServices;

    [ExplicitCrossPackageInternal]
    unsafe static partial class BufferHelper
    {
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static void CopyMemory( void* destination, void* source, int length )
        {
            // sizeof(IntPtr) is 4 in a 32-bit process and 8 in a 64-bit one; the length is
            // reinterpreted as unsigned.
            if ( sizeof(IntPtr) == 4 )
            {
                ManagedMemoryCopy32( (byte*) destination, (byte*) source, (uint) length );
            }
            else
            {
                ManagedMemoryCopy64( (byte*) destination, (byte*) source, (uint) length );
            }  
        }

        /// <summary>
        /// Uses the byte count itself as the seed, so equal leading bytes of different lengths
        /// start from different seeds.
        /// </summary>
        public static int HashMemory(byte* source, int count)
        {
            return HashMemory(source, count, count);
        }

        public static int HashMemory(IntPtr source, int count, int initialHashCode)
        {
            return HashMemory((byte*) source, count, initialHashCode);
        }

        /// <summary>
        /// Each step folds in the next chunk as hashCode * 8193 + chunk, because (h &lt;&lt; 13) +
        /// h equals h * 8193. Ints are read four bytes at a time, with a short and a byte for the
        /// tail. A zero or negative count returns the seed unchanged.
        /// </summary>
        public static int HashMemory(byte* source, int count, int initialHashCode)
        {
            var hashCode = initialHashCode;
            var data = source;

            if (count >= 16)
            {
                int l;

                // Consumes 16 bytes per pass until fewer than 16 remain; for a count of 23, one
                // pass runs and 7 bytes are left.
                do
                {
                    hashCode = (hashCode << 13) + hashCode + *(int*) data;
                    hashCode = (hashCode << 13) + hashCode + *(int*) (data + 4);
                    hashCode = (hashCode << 13) + hashCode + *(int*) (data + 8);
                    hashCode = (hashCode << 13) + hashCode + *(int*) (data + 12);

                    data += 16;
                    l = count - 16;
                    count = l;
                }
                while (l >= 16);
            }

            // The remainder is below 16, so its bits tell which of the 8, 4, 2 and 1-byte pieces
            // are left. For example, 7 is 4 + 2 + 1, handled in that order with the pointer
            // advancing after each piece.
            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    hashCode = (hashCode << 13) + hashCode + *(int*) data;
                     hashCode = (hashCode << 13) + hashCode + *(int*) (data + 4);

                    data += 8;
                }

                if ((count & 4) != 0)
                {
                    hashCode = (hashCode << 13) + hashCode + *(int*) data;

                    data += 4;
                }

                if ((count & 2) != 0)
                {
                    hashCode = (hashCode << 13) + hashCode + *(short*) data;

                    data += 2;
                }

                if ((count & 1) != 0)
                {
                    hashCode = (hashCode << 13) + hashCode + *data;
                }
            }

            return hashCode;
        }

        public static bool CompareMemory(byte* left, byte* right, int count)
        {
            return ManagedCompareMemory(left, right, count);
        }

        /// <summary>
        /// Returns true at once when both pointers hold the same address. Otherwise it compares
        /// 16-byte blocks, then the tail by its bits, and stops at the first chunk whose difference
        /// is nonzero. A count of zero or less compares nothing and returns true.
        /// </summary>
        private static bool ManagedCompareMemory(byte* left, byte* right, int count)
        {
            if (left == right)
            {
                return true;
            }

            var d1 = left;
            var d2 = right;

            if (count >= 16)
            {
                int l;

                do
                {
                    int r1 = *(int*) d2 - *(int*) d1;
                    int r2 = *(int*) (d2 + 4) - *(int*) (d1 + 4);
                    int r3 = *(int*) (d2 + 8) - *(int*) (d1 + 8);
                    int r4 = *(int*) (d2 + 12) - *(int*) (d1 + 12);

                    if (r1 != 0 || r2 != 0 || r3 != 0 || r4 != 0)
                    {
                        return false;
                    }

                    d2 += 16;
                    d1 += 16;
                    l = count - 16;
                    count = l;
                }
                while (l >= 16);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    int r1 = *(int*) d2 - *(int*) d1;
                    int r2 = *(int*) (d2 + 4) - *(int*) (d1 + 4);

                    if (r1 != 0 || r2 != 0)
                    {
                        return false;
                    }

                    d2 += 8;
                    d1 += 8;
                }

                if ((count & 4) != 0)
                {
                    int r1 = *(int*) d2 - *(int*) d1;

                    if (r1 != 0)
                    {
                        return false; 
                    }

                    d2 += 4;
                    d1 += 4;
                }

                if ((count & 2) != 0)
                {
                    int r1 = *(short*) d2 - *(short*) d1;

                    if (r1 != 0)
                    {
                        return false;
                    }

                    d2 += 2;
                    d1 += 2;
                }

                if ((count & 1) != 0)
                {
                     if (*d2 != *d1) 
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes zeros over count bytes using the same block-then-tail walk as the hash; a count
        /// of zero or less writes nothing.
        /// </summary>
        public static void ZeroMemory(byte* target, int count)
        {
            byte* d1 = target;

            if (count >= 16)
            {
                int l;

                do
                {
                    *(int*)(d1) = 0;
                    *(int*)(d1 + 4) = 0;
                    *(int*)(d1 + 8) = 0;
                    *(int*)(d1 + 12) = 0;

                    d1 += 16;
                    l = count - 16;
                    count = l;
                }
                while (l >= 16);
            }

            if (count > 0)
            {
                if ((count & 8) != 0)
                {
                    *(int*)(d1) = 0;
                    *(int*)(d1 + 4) = 0;

                    d1 += 8;
                }

                if ((count & 4) != 0)
                {
                    *(int*)(d1) = 0;

                    d1 += 4;
                }

                if ((count & 2) != 0)
                {
                    *(short*)(d1) = 0;
                     
                    d1 += 2;
                }

                if ((count & 1) != 0)
                {
                    *d1 = 0;
                }
            }
        }

    }
}
