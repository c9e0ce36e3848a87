/*
 * One mapped view of a GrowableMemoryMappedFile, starting at Rva and SectionSize bytes long.
 * Disposing it, either explicitly or through the finalizer, flushes a writable view, unmaps it and
 * tells the parent to release its mapping handle, so that handle's view count drops.
 */
using System;
using System.ComponentModel;
namespace PostSharp.Frigate.FileFormat.Access
{
    public sealed class GrowableMemoryMappedFileSection : IDisposable
	{
		private IntPtr fileHandle;
		private readonly GrowableMemoryMappedFile parent;
		public bool IsReadOnly
		{
			get;
		}
		public long Rva
		{
			get;
			private set;
		}
		public unsafe byte* Address
		{
			get;
			private set;
		}
		public long Size
		{
			get
			{
				return (long)this.parent.SectionSize;
			}
		}
		internal unsafe GrowableMemoryMappedFileSection(IntPtr handle, long rva, byte* address, bool isReadOnly, GrowableMemoryMappedFile parent)
		{
			// A view must start on a section boundary, matching the offsets the parent hands out.
			if (rva % (long)parent.SectionSize != 0L)
			{
				throw new ArgumentOutOfRangeException();
			}
			this.fileHandle = handle;
			this.IsReadOnly = isReadOnly;
			this.parent = parent;
			this.Rva = rva;
			this.Address = address;
		}
		public unsafe void Flush()
		{
			if (this.IsReadOnly)
			{
				throw new InvalidOperationException();
			}
			if (!Win32FileMapping.FlushViewOfFile(this.Address, (IntPtr)this.Size))
			{
				throw new Win32Exception();
			}
		}
		private unsafe void DisposeImpl()
		{
			// Address is cleared after unmapping, so a second dispose skips the flush and unmap.
			if (this.Address != null)
			{
				if (!this.IsReadOnly)
				{
					this.Flush();
				}
				if (!Win32FileMapping.UnmapViewOfFile(this.Address))
				{
					throw new Win32Exception();
				}
				this.Address = null;
			}
			this.parent.RemoveFileHandleReference(this.fileHandle);
			this.fileHandle = IntPtr.Zero;
		}
		public void Dispose()
		{
			this.DisposeImpl();
			GC.SuppressFinalize(this);
		}
		~GrowableMemoryMappedFileSection()
		{
			this.DisposeImpl();
		}
	}
}
