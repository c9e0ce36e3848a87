/*
 * Stands in for the Win32 file-mapping calls on top of MemoryMappedFile, keeping their shapes of
 * handles and raw pointers. CreateFileMapping wraps a FileStream and a MemoryMappedFile in a
 * GCHandle and returns it as the mapping handle. MapViewOfFileEx opens an accessor on that
 * mapping, pins its pointer and records the accessor in a shared dictionary under the returned
 * address. FlushViewOfFile and UnmapViewOfFile find the accessor by that same address, and
 * CloseHandle disposes the mapping and frees its handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace PostSharp.Frigate.FileFormat.Access
{
    /// <summary>
    /// The Win32 file-mapping calls that <see cref="GrowableMemoryMappedFile"/> makes (file mappings and views of
    /// them), carried out by <see cref="MemoryMappedFile"/>, which does the same work on every runtime (Mono
    /// included). A mapping handle stands for a <see cref="MemoryMappedFile"/>; a view address for a
    /// <see cref="MemoryMappedViewAccessor"/>.
    /// </summary>
    internal static unsafe class Win32FileMapping
    {
        /// <summary>
        /// Keyed by the exact pointer MapViewOfFileEx returned (after PointerOffset is added), so
        /// flush and unmap calls must pass that address. Every access takes a lock on this
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<IntPtr, MemoryMappedViewAccessor> views = new Dictionary<IntPtr, MemoryMappedViewAccessor>();

        public enum FileMapAccess : uint
        {
            /// <summary>
            /// Only equality with ReadOnly is tested, so any other value opens a read-write view.
            /// </summary>
            ReadWrite = 0x0002 | 0x0004,
            ReadOnly = 0x0004
        }

        public enum FileMapProtection : uint
        {
            /// <summary>
            /// Only ReadOnly is tested; every other value maps the file read-write.
            /// </summary>
            ReadOnly = 0x02,
            ReadWrite = 0x04
        }

        [StructLayout( LayoutKind.Sequential )]
        public struct SystemInfo
        {
            public uint AllocationGranularity;
        }

        private sealed class FileMapping
        {
            public FileStream Stream;
            public MemoryMappedFile File;
        }

        public static void GetSystemInfo( out SystemInfo systemInfo )
        {
            // Views are placed by MemoryMappedFile itself, so any offset that is a multiple of the page size is valid.
            systemInfo = new SystemInfo { AllocationGranularity = (uint) Environment.SystemPageSize };
        }

        /// <summary>
        /// Maps the whole current length of an open file. Returns a handle to the mapping.
        /// </summary>
        public static IntPtr CreateFileMapping( IntPtr fileHandle, IntPtr attributes, FileMapProtection protection,
                                                uint maximumSizeHigh, uint maximumSizeLow, string name )
        {
            var isReadOnly = protection == FileMapProtection.ReadOnly;
            // With ownsHandle false, disposing this stream leaves the caller's file handle open.
            var stream = new FileStream( new SafeFileHandle( fileHandle, false ), isReadOnly ? FileAccess.Read : FileAccess.ReadWrite );
            // Capacity 0 sizes the mapping to the file's current length. leaveOpen true keeps the
            // stream alive past the mapping, so CloseHandle disposes it separately.
            var file = MemoryMappedFile.CreateFromFile(
                stream,
                name,
                0,
                isReadOnly ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite,
                null,
                HandleInheritability.None,
                true );

            // A normal GCHandle keeps the FileMapping reachable until CloseHandle frees it.
            return GCHandle.ToIntPtr( GCHandle.Alloc( new FileMapping { Stream = stream, File = file } ) );
        }

        public static byte* MapViewOfFileEx( IntPtr fileMappingHandle, FileMapAccess access, uint fileOffsetHigh, uint fileOffsetLow,
                                             UIntPtr numberOfBytesToMap, byte* baseAddress )
        {
            var mapping = (FileMapping) GCHandle.FromIntPtr( fileMappingHandle ).Target;
            // The cast to long comes before the shift, because a uint shifted by 32 would not move
            // at all. Example: high 1 and low 0x10 give 0x1_0000_0010.
            var offset = ( (long) fileOffsetHigh << 32 ) | fileOffsetLow;
            var view = mapping.File.CreateViewAccessor(
                offset,
                (long) numberOfBytesToMap.ToUInt64(),
                access == FileMapAccess.ReadOnly ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite );

            byte* pointer = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer( ref pointer );
            // The acquired pointer is the start of the underlying view. PointerOffset is how far
            // the requested offset lies past that start, so the returned pointer addresses the
            // requested byte.
            pointer += view.PointerOffset;

            lock ( views )
            {
                // Add throws if a view is already recorded at this address.
                views.Add( (IntPtr) pointer, view );
            }

            return pointer;
        }

        public static bool FlushViewOfFile( byte* baseAddress, IntPtr numberOfBytesToFlush )
        {
            // The whole view is flushed. An unknown address throws KeyNotFoundException.
            GetView( baseAddress ).Flush();
            return true;
        }

        public static bool UnmapViewOfFile( byte* baseAddress )
        {
            MemoryMappedViewAccessor view;

            // Lookup and removal happen under one lock. GetView takes the same lock again, which
            // Monitor allows for the same thread.
            lock ( views )
            {
                view = GetView( baseAddress );
                views.Remove( (IntPtr) baseAddress );
            }

            // Pairs the AcquirePointer of MapViewOfFileEx; the pointer is released before the
            // accessor is disposed.
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            return true;
        }

        public static bool CloseHandle( IntPtr fileMappingHandle )
        {
            var handle = GCHandle.FromIntPtr( fileMappingHandle );
            var mapping = (FileMapping) handle.Target;
            // The mapping is disposed before the stream it was built on. Views still recorded in
            // the dictionary are left as they are.
            mapping.File.Dispose();
            mapping.Stream.Dispose();
            handle.Free();
            return true;
        }

        private static MemoryMappedViewAccessor GetView( byte* baseAddress )
        {
            lock ( views )
            {
                return views[(IntPtr) baseAddress];
            }
        }
    }
}
