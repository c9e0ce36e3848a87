/*
 * Provides cross-process locks by calling flock on a file named ps-<identifier>.lock in the temp
 * directory. Get opens the file and hands the descriptor to a FileLock. Lock polls for a
 * non-blocking exclusive flock with growing sleeps until it acquires the lock, the timeout
 * expires, or the caller cancels. Unlock releases the flock, and Dispose closes the descriptor
 * while the file stays on disk. Processes that pass the same identifier contend for the same file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PostSharp.Platform.NetCoreApp
{
    internal class NetCoreAppOnUnixSystemLockProvider : ISystemLockProvider
    {
        public ISystemLock Get(string identifier)
        {
            // The identifier is inserted directly into the file name, so equal identifiers map to
            // one shared lock file.
            var lockFilePath = Path.Combine(Path.GetTempPath(), "ps-" + identifier + ".lock");

            // A -1 result means the open failed, and the errno is read immediately after.
            var fh = UnixInterop.open(lockFilePath, 576, 511);

            if (fh == -1)
            {
                int error = Marshal.GetLastWin32Error();
                throw new Exception($"Unable to open a lock file. Error code: {error}");
            }

            return new FileLock(lockFilePath, fh);
        }

        private class FileLock : ISystemLock
        {
            private readonly string lockFilePath;
            private readonly int lockFileHandle;

            /// <summary>
            /// Rejects negative descriptors, so every FileLock holds a handle from a successful
            /// open.
            /// </summary>
            public FileLock(string lockFilePath, int fh)
            {
                if (fh < 0)
                {
                    throw new ArgumentException($"Invalid file handle value {fh}", nameof(fh));
                }
                
                this.lockFilePath = lockFilePath;
                this.lockFileHandle = fh;
            }

            ~FileLock()
            {
                Dispose();
            }

            /// <summary>
            /// Throws if close fails; GC.SuppressFinalize is reached only after a successful close.
            /// </summary>
            public void Dispose()
            {
                int result = UnixInterop.close(lockFileHandle);

                if (result != 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new Exception($"Unable to close the lock file. Error code: {error}");
                }

                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Returns true once the exclusive lock is held and false when the timeout expires. It
            /// throws OperationCanceledException if the caller's token ended the wait, and throws a
            /// plain Exception for other flock errors.
            /// </summary>
            public bool Lock(TimeSpan timeout, CancellationToken cancellationToken)
            {
                int wait = 50;
                
                // An infinite timeout is capped at five minutes, so the local cancellation source
                // always has a finite delay.
                if (timeout == TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan)
                {
                    // There is no infinite timeout, let's make it quite long
                    timeout = TimeSpan.FromMinutes(5);
                }

                // The local source cancels after the timeout, and registering on the caller's
                // token makes caller cancellation cancel it too, so a single flag ends the loop.
                using (var localCancellationSource = new CancellationTokenSource(timeout))
                using (cancellationToken.Register(localCancellationSource.Cancel))
                {
                    while (true)
                    {
                        // Cancellation is checked only here, between attempts, so a sleep of up to
                        // 10 s can delay noticing a timeout or cancel.
                        if (localCancellationSource.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        var result = UnixInterop.flock(lockFileHandle,
                            UnixInterop.LOCK_EX | UnixInterop.LOCK_NB);

                        if (result == 0)
                        {
                            return true;
                        }

                        var error = Marshal.GetLastWin32Error();

                        if (error != UnixInterop.EINTR
                            && error != UnixInterop.EWOULDBLOCK)
                            // interrupted and interrupted by another - try again after wait
                        {
                            throw new Exception($"Unable to acquire a lock on a lock file. Error code: {error}");
                        }
                        
                        Thread.Sleep(wait);
                        // Backoff doubles after each failed attempt: 50, 100, 200, 400, 800, 1600,
                        // 3200, 6400, then stays at 10,000 ms.
                        wait = Math.Min(wait * 2, 10_000);
                    }

                    // Tells the two ways the loop can end apart: caller cancellation throws here,
                    // and a plain timeout falls through to false.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    return false;
                }
            }

            /// <summary>
            /// Releases the flock while keeping the descriptor open, so the same FileLock can call
            /// Lock again.
            /// </summary>
            public void Unlock()
            {
                int result = UnixInterop.flock(lockFileHandle, UnixInterop.LOCK_UN);

                if (result != 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new Exception($"Unable to release a lock on a lock file. Error code: {error}");
                }
            }
        }
    }
}
