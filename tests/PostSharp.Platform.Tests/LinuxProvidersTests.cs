/*
 * Checks the lock and semaphore providers that the default platform initializer registers: which
 * types are registered, that a file lock excludes a second handle in the same process and a
 * flock(1) process, that an abandoned mutex can be taken again, and that a named semaphore bounds
 * acquisitions across two handles of one name. Each test uses a fresh GUID-based name and deletes
 * the lock file or unlinks the semaphore afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PostSharp.Platform.NetCoreApp;
using PostSharp.Platform.NetFramework;
using PostSharp.Platform.NetStandard;
using PostSharp.Platform.Utilities;
using Xunit;

namespace PostSharp.Platform.Tests
{
    /// <summary>
    /// The lock and semaphore providers that the build uses on this machine, registered by the default initializer
    /// that the hosts and the MSBuild tasks call.
    /// </summary>
    public class LinuxProvidersTests
    {
        /// <summary>
        /// Kept short because several acquisitions are expected to fail, and each failing Lock
        /// waits this long before returning false.
        /// </summary>
        private static readonly TimeSpan shortTimeout = TimeSpan.FromMilliseconds( 300 );

        public LinuxProvidersTests()
        {
            // xUnit builds a new instance for each test, so the providers are registered before
            // every test reads them from SystemServiceLocator.
            NetFrameworkDefaultPlatformServices.Initialize();
        }

        [Fact]
        public void DefaultInitializer_RegistersTheLinuxProviders()
        {
            Assert.IsType<NetCoreAppOnUnixLockProvider>( SystemServiceLocator.GetService<ISystemLockProvider>() );
            Assert.IsType<NetCoreAppOnLinuxSemaphoreProvider>( SystemServiceLocator.GetService<ISystemSemaphoreProvider>() );
            Assert.IsType<NetStandardDisabledSystemCancellationProvider>( SystemServiceLocator.GetService<ISystemCancellationProvider>() );
        }

        [Fact]
        public void HeldLock_BlocksASecondAcquire_UntilUnlocked()
        {
            var provider = SystemServiceLocator.GetService<ISystemLockProvider>();
            // A unique name keeps other runs from sharing this lock.
            var identifier = "test-" + Guid.NewGuid().ToString( "N" );

            try
            {
                using ( var first = provider.Get( identifier ) )
                using ( var second = provider.Get( identifier ) )
                {
                    Assert.True( first.Lock( shortTimeout, CancellationToken.None ) );
                    // Both handles come from the same identifier, so the second one contends with
                    // the first even inside one process and gives up after the timeout.
                    Assert.False( second.Lock( shortTimeout, CancellationToken.None ) );

                    first.Unlock();
                    Assert.True( second.Lock( shortTimeout, CancellationToken.None ) );
                    second.Unlock();
                }
            }
            finally
            {
                // Deletes the file that the test expects the provider to have created for this
                // identifier (see LockFilePath).
                File.Delete( LockFilePath( identifier ) );
            }
        }

        [Fact]
        public void LockHeldByAnotherProcess_BlocksAcquire_UntilThatProcessReleasesIt()
        {
            var provider = SystemServiceLocator.GetService<ISystemLockProvider>();
            var identifier = "test-" + Guid.NewGuid().ToString( "N" );

            try
            {
                using ( var systemLock = provider.Get( identifier ) )
                {
                    // flock(1) takes the same advisory lock on the same file, holds it until its input closes.
                    var startInfo = new ProcessStartInfo( "flock", $"{LockFilePath( identifier )} -c \"echo locked; read line\"" )
                    {
                        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                    };

                    using ( var holder = Process.Start( startInfo ) )
                    {
                        // Waiting for this line means the other process holds the lock before the
                        // provider tries it; its read then blocks until stdin closes.
                        Assert.Equal( "locked", holder.StandardOutput.ReadLine() );

                        Assert.False( systemLock.Lock( shortTimeout, CancellationToken.None ) );

                        holder.StandardInput.Close();
                        // Closing stdin ends the read, so flock exits and releases the lock; the
                        // test fails if that takes over ten seconds.
                        Assert.True( holder.WaitForExit( 10000 ) );
                    }

                    Assert.True( systemLock.Lock( shortTimeout, CancellationToken.None ) );
                    systemLock.Unlock();
                }
            }
            finally
            {
                File.Delete( LockFilePath( identifier ) );
            }
        }

        [Fact]
        public void MutexLock_AbandonedByAThreadThatEnded_IsAcquired()
        {
            using ( var systemLock = new NetStandardMutexLockProvider().Get( "test-" + Guid.NewGuid().ToString( "N" ) ) )
            {
                // The thread takes the mutex and ends without calling Unlock, which leaves the
                // mutex abandoned.
                var owner = new Thread( () => systemLock.Lock( shortTimeout, CancellationToken.None ) );
                owner.Start();
                owner.Join();

                // Expects the provider to acquire the abandoned mutex and report success.
                Assert.True( systemLock.Lock( shortTimeout, CancellationToken.None ) );
                systemLock.Unlock();
            }
        }

        [Fact]
        public void Semaphore_LimitsParallelismAcrossHandles()
        {
            var provider = SystemServiceLocator.GetService<ISystemSemaphoreProvider>();
            var name = "test-" + Guid.NewGuid().ToString( "N" );

            try
            {
                using ( var first = provider.Get( 2, 2, name, out var firstCreatedNew ) )
                using ( var second = provider.Get( 2, 2, name, out var secondCreatedNew ) )
                {
                    // The first Get creates the named semaphore and the second opens the existing
                    // one, as the createdNew flags show.
                    Assert.True( firstCreatedNew );
                    Assert.False( secondCreatedNew );

                    Assert.True( first.WaitOne( 10 ) );
                    Assert.True( second.WaitOne( 10 ) );
                    // Both slots are taken through different handles, so each further wait fails
                    // after 10 ms.
                    Assert.False( second.WaitOne( 10 ) );
                    Assert.False( first.WaitOne( 10 ) );

                    first.Release();
                    Assert.True( second.WaitOne( 10 ) );
                    second.Release();
                    // Two releases bring the count back to the two slots it started with.
                    second.Release();
                }
            }
            finally
            {
                // Named POSIX semaphores outlive the process until they are unlinked; this removes
                // the one under the name the test derives from the hashed identifier.
                LinuxInterop.sem_unlink( "/pssem-" + HashHelper.GetStringHash( name ) );
            }
        }

        /// <summary>
        /// The temp-directory path that flock locks and that cleanup deletes.
        /// </summary>
        private static string LockFilePath( string identifier ) => Path.Combine( Path.GetTempPath(), "ps-" + identifier + ".lock" );
    }
}
