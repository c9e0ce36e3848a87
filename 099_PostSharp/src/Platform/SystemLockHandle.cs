using System;

namespace PostSharp.Platform;

/// <summary>
/// Implements an instance of <see cref="IDisposable"/> that is connected to a lock.
/// The lifetime of the lock matches the lifetime of the disposable.
/// </summary>
public sealed class SystemLockHandle : IDisposable
{
    private readonly ISystemLock systemLock;

    public SystemLockHandle(ISystemLock systemLock)
    {
        this.systemLock = systemLock;
    }

    /// <devdoc>
    /// Deallocates the handle, releasing the lock.
    /// </devdoc>
    ~SystemLockHandle()
    {
        this.Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        this.systemLock.Unlock();
        this.systemLock.Dispose();

        if (disposing)
            GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        this.Dispose(true);
    }
}
