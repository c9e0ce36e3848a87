/*
 * Supplies .NET Standard versions of the platform services: file-process monitoring, cross-process
 * locks, named semaphores, cancellation signals and OS version lookup. Several classes do nothing:
 * they report no support, succeed at once or ignore calls. The lock provider wraps a named
 * machine-wide mutex and polls it with growing waits until a deadline. The Windows cancellation
 * provider signals through a named semaphore that another process can open by the same name and
 * wait on through the thread pool. The semaphore provider demands unrestricted permissions before
 * a subclass creates the semaphore.
 */
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;
using System.Threading;
using JetBrains.Annotations;

namespace PostSharp.Platform.NetStandard
{

    internal class NetStandardDisabledResourceMonitorService : IResourceMonitorService
    {
        public bool IsGetProcessesUsingFilesSupported => false;

        /// <summary>
        /// Callers should check IsGetProcessesUsingFilesSupported first, because this returns null
        /// rather than an empty list.
        /// </summary>
        public System.Collections.Generic.IList<System.Diagnostics.Process> GetProcessesUsingFiles( System.Collections.Generic.IList<string> filePaths )
        {
            return null;
        }
    }

    internal class NetStandardMutexLockProvider : ISystemLockProvider
    {
        class MutexLock : ISystemLock
        {
            readonly string mutexName;
            readonly Mutex mutex;

            public MutexLock(string mutexName, Mutex mutex)
            {
                this.mutexName = mutexName;
                this.mutex = mutex;
            }

            public void Dispose()
            {
                mutex.Dispose();
            }

            public bool Lock(System.TimeSpan timeout, CancellationToken cancellationToken)
            {
                // First poll wait in milliseconds, doubled after each failed poll and capped at
                // 10000: 50, 100, 200 … 6400, then 10000 for every later poll.
                int initialTimeout = 50;

                if ( timeout == System.TimeSpan.MaxValue || timeout == Timeout.InfiniteTimeSpan )
                {
                    // Real infinite timeout would never unlock if the process holding the lock was KILLED.
                    // What we don't want is to hold processes indefinitely and potentially exhaust something.
                    timeout = System.TimeSpan.FromMinutes( 5 );
                }

                // abortSource fires when the timeout elapses, and the caller's token is linked to
                // it, so either one ends the loop. Cancellation is checked only between polls, so
                // the total wait can run past the deadline by up to one poll interval.
                using ( CancellationTokenSource abortSource = new CancellationTokenSource( timeout ) )
                {
                    using ( cancellationToken.Register( abortSource.Cancel ) )
                    {
                        while ( !abortSource.Token.IsCancellationRequested )
                        {
                            try
                            {
                                if ( mutex.WaitOne( initialTimeout ) )
                                {
                                    return true;
                                }
                            }
                            catch ( AbandonedMutexException )
                            {
                                // The previous owner ended without releasing it; ownership has passed to this thread.
                                return true;
                            }

                            initialTimeout = System.Math.Min( initialTimeout * 2, 10000 );
                        }

                        // A cancelled caller token gets an OperationCanceledException; a plain
                        // timeout returns false.
                        cancellationToken.ThrowIfCancellationRequested();
                        return false;
                    }
                }
            }

            public void Unlock()
            {
                // Must run on the thread that gained ownership in Lock, since a mutex is owned by
                // a thread.
                this.mutex.ReleaseMutex();
            }
        }
        public ISystemLock Get(string identifier)
        {
            // The Global\ prefix puts the name in the machine-wide namespace on Windows, so
            // processes in different sessions that pass the same identifier share one mutex.
            string mutexName = "Global\\ps-" + identifier;
            // false means the mutex is not owned on creation; ownership is taken only through
            // Lock.
            Mutex mutex = new Mutex( false, mutexName );
            return new MutexLock(mutexName, mutex);
        }
    }

    /// <summary>
    /// Every semaphore returned here never blocks: WaitOne always returns true, Release returns 0
    /// and createdNew is always true.
    /// </summary>
    internal class NetStandardDisabledSystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        private class Semaphore : ISystemSemaphore
        {
            public void Dispose()
            {
            }

            public int Release()
            {
                return 0;
            }

            public bool WaitOne()
            {
                return true;
            }

            public bool WaitOne(int millisecondsTimeout)
            {
                return true;
            }
        }

        public ISystemSemaphore Get(int initialCount, int maximumCount, string name, out bool createdNew)
        {
            createdNew = true;
            return new Semaphore();
        }
    }

    internal abstract class NetStandardSystemSemaphoreProvider : ISystemSemaphoreProvider
    {
        /// <summary>
        /// Creates or opens the named semaphore; createdNew tells whether it did not exist before.
        /// </summary>
        protected abstract System.Threading.Semaphore AccessImpl( int initialCount, int maximumCount, [NotNull] string name, out bool createdNew );

        public ISystemSemaphore Get(int initialCount, int maximumCount, string name, out bool createdNew )
        {
            // Demands unrestricted permissions before any semaphore is created or opened.
            new PermissionSet( PermissionState.Unrestricted ).Demand();

            // Prevent our semaphores from locking out normal users.
            return new NetStandardSystemSemaphore(
                AccessImpl(
                    initialCount,
                    maximumCount,
                    name,
                    out createdNew ) );
        }


        /// <summary>
        /// Creates a DACL that is necessary to prevent creating semaphore for one user locks out the rest.
        /// </summary>
        protected static SemaphoreSecurity CreateSemaphoreSecurity()
        {
            SemaphoreSecurity security = new SemaphoreSecurity();
            // The world SID covers every user, so a semaphore created under one account can be
            // opened and used by any other account.
            var worldSid = new SecurityIdentifier( WellKnownSidType.WorldSid, null );
            security.AddAccessRule( new SemaphoreAccessRule( worldSid, SemaphoreRights.FullControl, AccessControlType.Allow ) );
            return security;
        }
    }

    internal class NetStandardDisabledSystemCancellationProvider : ISystemCancellationProvider
    {

        class Cancellation : ISystemCancellation
        {
            public void Cancel()
            {
            }

            public void Dispose()
            {
            }

            public void RegisterHandler( System.Action action )
            {
            }
        }

        public ISystemCancellation Create( string name )
        {
            return new Cancellation();
        }

        public ISystemCancellation GetExisting( string name )
        {
            return new Cancellation();
        }
    }

    internal class NetStandardOnWindowsSystemCancellationProvider : ISystemCancellationProvider
    {
        class Cancellation : ISystemCancellation
        {
            Semaphore semaphore;
            public Cancellation( Semaphore semaphore )
            {
                this.semaphore = semaphore;
            }

            public void Cancel()
            {
                this.semaphore.Release();
            }

            public void Dispose()
            {
                this.semaphore.Dispose();
            }

            public void RegisterHandler( System.Action action )
            {
                // Waits with no timeout (-1) and only once (true), so the action runs a single
                // time after Cancel releases the semaphore, possibly from another process. Each
                // wait consumes the one count, so one Cancel wakes only one registered handler.
                ThreadPool.RegisterWaitForSingleObject( semaphore, ( x, y ) => action.Invoke(), null, -1, true );
            }
        }

        public ISystemCancellation Create( string name )
        {
            // Starts at count 0 with a maximum of 1, so the semaphore stays unsignaled until
            // Cancel. A second Cancel before any wait takes the count throws
            // SemaphoreFullException.
            return new Cancellation( new Semaphore( 0, 1, name ) );
        }

        public ISystemCancellation GetExisting( string name )
        {
            // Throws if no semaphore with this name exists yet, so Create must have run first in
            // some process.
            return new Cancellation( Semaphore.OpenExisting( name ) );
        }
    }

    internal class NetStandardOnWindowsSystemVersionProvider : ISystemVersionProvider
    {
        System.Version version;

        /// <summary>
        /// Always reports "Win32NT", whatever Windows edition is running.
        /// </summary>
        public string Identifier => System.PlatformID.Win32NT.ToString();

        public System.Version Version
        {
            get
            {
                // Computed on first access and cached. There is no locking, so concurrent first
                // calls may each read the file, but they produce the same value.
                if ( this.version == null )
                {
                    System.Diagnostics.FileVersionInfo osVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo( System.IO.Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.System ), "kernel32.dll" ) );
                    // Builds the version from the product version of kernel32.dll in the system
                    // folder, e.g. 10.0.19041.1.
                    this.version = new System.Version( osVersion.ProductMajorPart, osVersion.ProductMinorPart, osVersion.ProductBuildPart, osVersion.ProductPrivatePart );
                    // System.Environment.OSVersion says us that we are on Windows 6.2 ("Server 2012") because we are not specifing manifest to tell the CLR what version are we running on. It is by design. 
                    // To workaround this we use the version of kernel32.dll.
                }

                return this.version;
            }
        }
    }
}
