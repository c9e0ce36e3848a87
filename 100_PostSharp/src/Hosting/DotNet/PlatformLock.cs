/*
 * Serializes code across holders of a shared mutex whose handle is stored in the static Handle
 * property. Constructing a PlatformLock waits for the mutex, and disposing it releases the mutex.
 * While Handle is zero, both steps do nothing, so the lock has no effect. The disposed flag
 * ensures the release happens at most once per instance.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Reflection;

namespace PostSharp.Hosting.DotNet
{
    [Obfuscation(Exclude = true)]
    internal sealed class PlatformLock : CriticalFinalizerObject, IDisposable
    {
        private bool disposed;

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern int WaitForSingleObject(IntPtr hMutex, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReleaseMutex(IntPtr hMutex);

        [Obfuscation(Exclude = true)]
        internal static IntPtr Handle { get; set; }

        public PlatformLock()
        {
            if (Handle != IntPtr.Zero)
            {
                int result = WaitForSingleObject(Handle, -1);
                // 0 is WAIT_OBJECT_0 and 0x80 is WAIT_ABANDONED; in both cases the thread now owns
                // the mutex.
                if (result != 0 && result != 0x80)
                    throw new Win32Exception("Cannot acquire the platform lock.");
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (Handle != IntPtr.Zero)
            {
                // A release failure throws only from Dispose, never from the finalizer, where an
                // exception would end the process.
                if (!ReleaseMutex(Handle) && disposing)
                    throw new Win32Exception("Cannot release the platform lock.");
            }

            disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// CriticalFinalizerObject makes the runtime run this finalizer even when Dispose was never
        /// called.
        /// </summary>
        ~PlatformLock()
        {
            this.Dispose(false);
        }
    }
}
