/*
 * Backs a file with Win32 memory mappings and hands out fixed-size sections of it, growing the
 * file one section at a time when it is writable. Create makes a new writable file, while
 * OpenReadOnly wraps an existing stream and maps it once. AllocateSection extends the file,
 * recreates the mapping to cover the new length and maps a view of the new tail; OpenSection maps
 * a view of an existing section. Sections are tracked through weak references so Flush and Dispose
 * can reach those still alive, and a count of views per mapping handle decides when an older
 * handle can be closed.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace PostSharp.Frigate.FileFormat.Access
{
	public sealed partial class GrowableMemoryMappedFile : IDisposable
	{
		private FileStream stream;
		/// <summary>
		/// Weak references let tracked sections still be collected; dead entries are pruned by
		/// CleanSections after each new section.
		/// </summary>
		private List<WeakReference> sections = new List<WeakReference>();
		private Win32FileMapping.FileMapAccess fileMapAccess;
		private Win32FileMapping.FileMapProtection fileMapProtection;
		/// <summary>
		/// Number of views mapped through each mapping handle; MapViewOfFile increments it and
		/// RemoveFileHandleReference decrements it.
		/// </summary>
		private Dictionary<IntPtr, int> fileHandleReferences = new Dictionary<IntPtr, int>();
		private Random random = new Random();
		private bool isDisposed;
		public static int SystemAllocationGranularity
		{
			get;
		}
		internal object Sync
		{
			get;
		} = new object();
		public IntPtr FileMappingHandle
		{
			get;
			private set;
		}
		public int SectionSize
		{
			get;
			private set;
		}
		public bool IsReadOnly
		{
			get;
			set;
		}
		public long Length
		{
			get
			{
				this.CheckDisposed();
				return this.stream.Length;
			}
		}
		static GrowableMemoryMappedFile()
		{
			Win32FileMapping.SystemInfo systemInfo;
			Win32FileMapping.GetSystemInfo(out systemInfo);
			// Section sizes and read-only file lengths are checked against this value, so every
			// section offset falls on an allocation-granularity boundary as mapped view offsets
			// require.
			GrowableMemoryMappedFile.SystemAllocationGranularity = (int)systemInfo.AllocationGranularity;
		}
		private GrowableMemoryMappedFile()
		{
		}
		public static GrowableMemoryMappedFile Create(string path, int pageSize)
		{
			GrowableMemoryMappedFile.CheckSectionSize(pageSize);
			return new GrowableMemoryMappedFile
			{
				fileMapAccess = Win32FileMapping.FileMapAccess.ReadWrite,
				fileMapProtection = Win32FileMapping.FileMapProtection.ReadWrite,
				IsReadOnly = false,
				stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
				SectionSize = pageSize
			};
		}
		private static void CheckSectionSize(int section)
		{
			// For example, with a granularity of 65536, 131072 passes while 0, -65536 and 4096
			// throw.
			if (section <= 0 || section % GrowableMemoryMappedFile.SystemAllocationGranularity != 0)
			{
				throw new ArgumentException(string.Format("The page size must be a multiple of {0} bytes and greater than zero", GrowableMemoryMappedFile.SystemAllocationGranularity));
			}
		}
		private void CleanSections()
		{
			// Builds a new list rather than removing in place, keeping only references whose
			// target has not been collected.
			List<WeakReference> list = new List<WeakReference>(this.sections.Count);
			foreach (WeakReference current in this.sections)
			{
				if (current.IsAlive)
				{
					list.Add(current);
				}
			}
			this.sections = list;
		}
		public static GrowableMemoryMappedFile OpenReadOnly(FileStream stream, int pageSize)
		{
			GrowableMemoryMappedFile.CheckSectionSize(pageSize);
			GrowableMemoryMappedFile growableMemoryMappedFile = new GrowableMemoryMappedFile
			{
				fileMapAccess = Win32FileMapping.FileMapAccess.ReadOnly,
				fileMapProtection = Win32FileMapping.FileMapProtection.ReadOnly,
				IsReadOnly = true,
				SectionSize = pageSize,
				stream = stream
			};
			if (growableMemoryMappedFile.stream.Length % (long)GrowableMemoryMappedFile.SystemAllocationGranularity != 0L)
			{
				throw new ArgumentException(string.Format("Invalid file. Its length must be a multiple of {0}.", GrowableMemoryMappedFile.SystemAllocationGranularity));
			}
			// A read-only file never grows, so this single mapping serves every section opened
			// from it.
			growableMemoryMappedFile.FileMappingHandle = growableMemoryMappedFile.CreateFileMapping();
			return growableMemoryMappedFile;
		}
		private unsafe byte* MapViewOfFile(long offset, long size)
		{
			// A view cannot extend past the current file length, which is also the extent of the
			// latest mapping.
			if (offset + size > this.stream.Length)
			{
				throw new ArgumentOutOfRangeException("size");
			}
			// The 64-bit offset is split into high and low 32-bit halves; offset 0x1_0001_0000
			// gives high 1 and low 0x10000.
			byte* ptr = Win32FileMapping.MapViewOfFileEx(this.FileMappingHandle, this.fileMapAccess, (uint)(offset >> 32), (uint)(offset & 0xFFFFFFFFL), new UIntPtr((ulong)size), null);
			if (ptr == null)
			{
				throw new Win32Exception();
			}
			int num;
			// TryGetValue leaves num at 0 for a handle not yet counted, so the first view stores
			// 1.
			this.fileHandleReferences.TryGetValue(this.FileMappingHandle, out num);
			this.fileHandleReferences[this.FileMappingHandle] = num + 1;
			return ptr;
		}
		private IntPtr CreateFileMapping()
		{
			// A maximum size of zero makes the mapping cover the file at its current length, so a
			// mapping made before the file grows cannot reach the added bytes.
			IntPtr intPtr = Win32FileMapping.CreateFileMapping(this.stream.SafeFileHandle.DangerousGetHandle(), IntPtr.Zero, this.fileMapProtection, 0u, 0u, null);
			if (intPtr == IntPtr.Zero)
			{
				throw new Win32Exception();
			}
			return intPtr;
		}
		public unsafe GrowableMemoryMappedFileSection AllocateSection()
		{
			if (this.IsReadOnly)
			{
				throw new InvalidOperationException();
			}
			this.CheckDisposed();
			GrowableMemoryMappedFileSection result;
			lock (this.Sync)
			{
				// The old length becomes the new section's offset; a 131072-byte file with
				// 65536-byte sections gets its new section at 131072 and grows to 196608.
				long length = this.stream.Length;
				this.stream.SetLength(this.stream.Length + (long)this.SectionSize);
				// The previous mapping handle is replaced here but stays open;
				// RemoveFileHandleReference closes it once its last view goes away.
				this.FileMappingHandle = this.CreateFileMapping();
				byte* address = this.MapViewOfFile(length, (long)this.SectionSize);
				GrowableMemoryMappedFileSection growableMemoryMappedFileSection = new GrowableMemoryMappedFileSection(this.FileMappingHandle, length, address, false, this);
				this.sections.Add(new WeakReference(growableMemoryMappedFileSection));
				this.CleanSections();
				result = growableMemoryMappedFileSection;
			}
			return result;
		}
		public unsafe GrowableMemoryMappedFileSection OpenSection(long offset)
		{
			if (offset % (long)this.SectionSize != 0L)
			{
				throw new ArgumentException("The offset should be a multiple of the page size.");
			}
			if (offset + (long)this.SectionSize > this.stream.Length)
			{
				throw new ArgumentException("The page required is past the end of the file.");
			}
			GrowableMemoryMappedFileSection result;
			lock (this.Sync)
			{
				byte* address = this.MapViewOfFile(offset, (long)this.SectionSize);
				GrowableMemoryMappedFileSection growableMemoryMappedFileSection = new GrowableMemoryMappedFileSection(this.FileMappingHandle, offset, address, this.IsReadOnly, this);
				this.sections.Add(new WeakReference(growableMemoryMappedFileSection));
				this.CleanSections();
				result = growableMemoryMappedFileSection;
			}
			return result;
		}
		public void Dispose()
		{
			lock (this.Sync)
			{
				if (!this.isDisposed)
				{
					this.isDisposed = true;
					// Live sections are disposed before the mapping handle is closed and the
					// stream disposed.
					foreach (WeakReference current in this.sections)
					{
						GrowableMemoryMappedFileSection growableMemoryMappedFileSection = (GrowableMemoryMappedFileSection)current.Target;
						if (growableMemoryMappedFileSection != null)
						{
							growableMemoryMappedFileSection.Dispose();
						}
					}
					if (this.FileMappingHandle != IntPtr.Zero)
					{
						Win32FileMapping.CloseHandle(this.FileMappingHandle);
						this.FileMappingHandle = IntPtr.Zero;
					}
					this.stream.Dispose();
					this.sections.Clear();
				}
			}
		}
		private void CheckDisposed()
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException(this.GetType().Name);
			}
		}
		public unsafe void Flush()
		{
			lock (this.Sync)
			{
				this.CheckDisposed();
				foreach (WeakReference current in this.sections)
				{
					GrowableMemoryMappedFileSection growableMemoryMappedFileSection = (GrowableMemoryMappedFileSection)current.Target;
					// Each live section's view is written back first, then Flush(true) asks the OS
					// to flush the file buffers to disk.
					if (growableMemoryMappedFileSection != null && !Win32FileMapping.FlushViewOfFile(growableMemoryMappedFileSection.Address, new IntPtr(growableMemoryMappedFileSection.Size)))
					{
						throw new Win32Exception();
					}
				}
				this.stream.Flush(true);
			}
		}
		public void RemoveFileHandleReference(IntPtr fileHandle)
		{
			lock (this.Sync)
			{
				// Throws KeyNotFoundException for a handle that was never counted.
				int num = this.fileHandleReferences[fileHandle];
				// The current handle stays open even when its last view goes, since later sections
				// are mapped through it and Dispose closes it; a superseded handle is closed and
				// forgotten on its last view.
				if (num == 1 && this.FileMappingHandle != fileHandle)
				{
					Win32FileMapping.CloseHandle(fileHandle);
					this.fileHandleReferences.Remove(fileHandle);
				}
				else
				{
					this.fileHandleReferences[fileHandle] = num - 1;
				}
			}
		}
	}
}
