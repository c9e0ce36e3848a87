using System;
using PostSharp.Sdk.Collections;
using System.Diagnostics;

namespace PostSharp.Sdk.Buffers
{
  /// <summary>
  /// Debug/test facility that ensures that <see cref="NativeBuffer"/> has not been disposed
  /// while their address is being accessed to.
  /// </summary>
  internal static class UnsafeMemoryAccess
  {
    /// <summary>
    /// Registers a segment of memory as safe, when the CHECK_UNSAFE_MEMORY conditional
    /// compilation symbol is defined. Otherwise, this method does nothing.
    /// </summary>
    [Conditional( "CHECK_UNSAFE_MEMORY")]
    unsafe public static void AddSafeSegment( void* address, int size )
    {
    }

    /// <summary>
    /// Registers a segment of memory as safe, when the CHECK_UNSAFE_MEMORY conditional
    /// compilation symbol is defined. Otherwise, this method does nothing.
    /// </summary>
    [Conditional("CHECK_UNSAFE_MEMORY")]
    public static void AddSafeSegment(IntPtr address, int size)
    {
    }

    /// <summary>
    /// Unregisters a segment of memory as safe, when the CHECK_UNSAFE_MEMORY conditional
    /// compilation symbol is defined. Otherwise, this method does nothing.
    /// </summary>
    [Conditional( "CHECK_UNSAFE_MEMORY")]
    unsafe public static void RemoveSafeSegment( void* address )
    {
    }

    /// <summary>
    /// Unregisters a segment of memory as safe, when the CHECK_UNSAFE_MEMORY conditional
    /// compilation symbol is defined. Otherwise, this method does nothing.
    /// </summary>
    [Conditional("CHECK_UNSAFE_MEMORY")]
    public static void RemoveSafeSegment(IntPtr address)
    {
    }
  }
}
