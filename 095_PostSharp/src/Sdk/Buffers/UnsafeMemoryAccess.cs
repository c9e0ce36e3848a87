/*
 * Hooks for tracking which unmanaged ranges may be accessed. Callers register an allocated range,
 * optionally with a live part inside it, remove a range by its address, and check an address and
 * size. Every method is marked Conditional on CHECK_UNSAFE_MEMORY, so calls to them are compiled
 * out entirely unless the calling code defines that symbol.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Buffers
{
    internal static class UnsafeMemoryAccess
    {
        /// <summary>
        /// The caller attributes fill in the calling member, source file and source line
        /// automatically, so a registration can be traced back to where it was made; callers leave
        /// them unset.
        /// </summary>
        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        unsafe public static void AddSafeSegment( void* allocAddress, int allocSize,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        /// <summary>
        /// Overload that records both the whole allocation and the live range inside it.
        /// </summary>
        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        unsafe public static void AddSafeSegment( void* allocAddress, int allocSize, void* liveAddress, int liveSize,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        /// <summary>
        /// The IntPtr overloads mirror the pointer overloads, so callers need no unsafe context.
        /// </summary>
        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        public static void AddSafeSegment( IntPtr allocAddress, int allocSize,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        public static void AddSafeSegment( IntPtr allocAddress, int allocSize, IntPtr liveAddress, int liveSize,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        unsafe public static void RemoveSafeSegment( void* address,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        public static void RemoveSafeSegment( IntPtr address,
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0 )
        {
        }

        [Conditional( "CHECK_UNSAFE_MEMORY" )]
        unsafe public static void CheckAddress( void* address, int size )
        {
        }
    }
}
