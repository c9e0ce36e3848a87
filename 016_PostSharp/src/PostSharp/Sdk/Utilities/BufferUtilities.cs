/*
 * Copies and moves raw memory, using the ntdll routines for copies longer than 16 bytes and
 * falling back to CopyMemoryForward or CopyMemoryBackward otherwise. The static constructor turns
 * the native paths off when the OS environment variable is not Windows_NT. A missing entry point
 * turns RtlMoveMemory off for all later calls.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Utilities
{
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal unsafe static partial class BufferUtilities
	{
		[DllImport("ntdll")]
		[System.Security.SuppressUnmanagedCodeSecurity]
		private static extern int RtlCompareMemory(
			byte* src1,
			byte* src2,
			int count
			);

		/// <summary>
		/// Takes the destination first, so the wrappers swap their source and target arguments when
		/// calling it.
		/// </summary>
		[DllImport("ntdll")]
		private static extern void RtlMoveMemory(
			byte* target,
			byte* source,
			int count
			);

		[DllImport("ntdll")]
		[System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void RtlZeroMemory(
			byte* target,
			int count
			);

		const int kernelMinSize = 16;

		private static bool rtlMoveMemoryAvailable;
		private static bool rtlZeroMemoryAvailable;
		private static bool rtlCompareMemoryAvailable;

		static BufferUtilities()
		{
			rtlMoveMemoryAvailable = true;
			rtlZeroMemoryAvailable = true;
			rtlCompareMemoryAvailable = true;

			if ( Environment.GetEnvironmentVariable("OS") != "Windows_NT")
			{
				rtlZeroMemoryAvailable = false;
				rtlCompareMemoryAvailable = false;
				rtlMoveMemoryAvailable = false;
			}
		}

		/// <summary>
		/// On the fallback path, overlapping ranges are rejected, including ranges that merely
		/// touch: with source 100 and count 10, a target of 110 throws. Copies over 16 bytes that
		/// take the native path skip this check.
		/// </summary>
		public static void CopyMemory( byte* source, byte* target, int count)
		{
			if ( rtlMoveMemoryAvailable && count > kernelMinSize)
			{
				try
				{
					RtlMoveMemory( target, source, count );
					return;
				}
				catch ( EntryPointNotFoundException )
				{
					rtlMoveMemoryAvailable = false;
				}
			}

			// intended for forward only copying
			if (target >= source && target <= (source + count) ||
				(target + count) >= source && target <= source )
				throw new ArgumentOutOfRangeException();

			CopyMemoryForward(source, target, count);
		}

		public static void MoveMemory(byte* source, byte* target, int count)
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

			// Copies from the end when the target starts above the source, so an overlapping tail
			// is read before it is overwritten.
			byte* s = source;
			byte* d = target;
			if (s < d)
			{
				CopyMemoryBackward(s, d, count);
			}
			else
			{
				CopyMemoryForward(s, d, count);
			}
		}

		public static void CopyMemory( byte* source, byte[] target, int index, int count)
		{
			fixed ( byte* tp = target )
			{
				CopyMemory( source, tp + index, count );
			}
		}

		public static void CopyMemory( byte* source, byte[] target)
		{
			fixed ( byte* tp = target )
			{
				CopyMemory( source, tp, target.Length )  ;
			}
		}
	}
}
