using PostSharp.Platform;
using System;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary;
/// <summary>
/// Implementation of <see cref="FileImage" /> that simply wraps an entire file
/// loaded in the memory.
/// </summary>
/// <remarks>
/// When the pointers reference an unmapped memory region, behaviour is undefined.
/// </remarks>
[System.Reflection.Obfuscation(Exclude = true)]
class ManagedMemoryFileImage : FileImage
{
    GCHandle handle;

    /// <summary>
    /// Constructs a <see cref="ManagedMemoryFileImage" /> from a file path.
    /// </summary>
    /// <param name="fileName">File to load.</param>
    public ManagedMemoryFileImage(string fileName)
    : this(SystemServiceLocator.GetService<IFileSystemService>(true).ReadAllBytes(fileName), fileName)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedMemoryFileImage" /> class.
    /// </summary>
    /// <param name="bytes">File content.</param>
    /// <param name="fileName">May be null.</param>
    public ManagedMemoryFileImage( byte[] bytes, string fileName )
    {
        // File content.
        this.Buffer = bytes;
        this.handle = GCHandle.Alloc(this.Buffer, GCHandleType.Pinned);
        this.BaseAddress = this.handle.AddrOfPinnedObject();
        this.Name = fileName;

    }

    public byte[] Buffer { get; private set; }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (this.handle.IsAllocated)
        {
            // Release unmanaged resources.
            this.handle.Free();
        }

        if (disposing)
        {
            // Release managed resources.
            if (this.Buffer != null)
            {
                this.Buffer = null;
            }

            GC.SuppressFinalize(this);
        }
    }

    ~ManagedMemoryFileImage()
    {
        this.Dispose(false);
    }
}
