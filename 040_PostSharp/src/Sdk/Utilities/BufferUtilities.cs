namespace PostSharp.Sdk.Utilities
{
	using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
	/// Utility methods to work with in-memory buffer arrays.
	/// </summary>
    [SuppressUnmanagedCodeSecurity]
    static partial class BufferUtilities
    {
        [ DllImport( "ntdll", EntryPoint = "RtlMoveMemory" ) ]
        private static unsafe extern void RtlMoveMemory( byte* target, byte* source, int count );

        [DllImport("ntdll", EntryPoint = "RtlZeroMemory")]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe void RtlZeroMemory(byte* target, int count);

        [DllImport("ntdll", EntryPoint = "RtlCompareMemory")]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe int RtlCompareMemory(byte* src1, byte* src2, int count);

        static BufferUtilities()
        {
            if (Environment.GetEnvironmentVariable("OS") != "Windows_NT")
            {
                rtlZeroMemoryAvailable = false;
                rtlCompareMemoryAvailable = false;
                rtlMoveMemoryAvailable = false;
            }
        }

		/// <summary>
		/// Copies a given number of bytes from one location to another.
		/// </summary>
        public static unsafe void CopyMemory(byte* source, byte* target, int count)
        {
            if (count > kernelMinSize && rtlMoveMemoryAvailable)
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

            byte* s1 = source;
            byte* t1 = target;

            CopyMemoryForward(s1, t1, count);
        }

        /// <summary>
        /// Copies some memory as the <see cref="CopyMemory(byte*, byte*, int)"/> method, but always
        /// checks whether the source buffer overlaps the destination buffer.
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

            byte* s1 = source;
            byte* t1 = target;

            if (s1 < t1)
            {
                CopyMemoryBackward(s1, t1, count);
                return;
            }

            CopyMemoryForward(s1, t1, count);
        }


        
		/// <summary>
		/// Compares two buffer arrays and returns <b>true</b> if their content matches.
		/// </summary>
        public static unsafe bool CompareMemory(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }

            fixed (byte* lf = left, rt = right)
            {
                return CompareMemory(lf, rt, left.Length);
            }

        }

		/// <summary>
		/// Copies memory from a raw position to a managed buffer array.
		/// </summary>
        public static unsafe void CopyMemory(byte* source, byte[] target, int index, int count)
        {
            fixed (byte* ptr = target)
            {
                CopyMemory(source, ptr + index, count);
            }
        }

		/// <summary>
		/// Copies memory from a raw buffer to a managed buffer array.
		/// </summary>
        public static unsafe void CopyMemory(byte* source, byte[] target)
        {
            fixed (byte* ptr = target)
            {
                CopyMemory(source, ptr, target.Length);
            }
        }

        private const int kernelMinSize = 16;
        private static bool rtlMoveMemoryAvailable = true;
        private static bool rtlZeroMemoryAvailable = true;
        private static bool rtlCompareMemoryAvailable = true;
    }
}
