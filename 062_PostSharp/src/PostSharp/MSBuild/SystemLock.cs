/*
 * Acquires a machine-wide named lock and returns it as a disposable handle; disposing the handle
 * unlocks and releases the lock. The lock name is a hash of the directory plus the identifier
 * parts, so callers passing the same values contend for the same lock. If the lock cannot be
 * obtained, by timeout or by exception, null is returned instead of failing, and callers continue
 * without the lock.
 */
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using System;
using System.Threading;

namespace PostSharp.MSBuild
{
    internal static class SystemLock
    {
        public static IDisposable? Acquire( ILogger logger, string directory, TimeSpan timeout, CancellationToken cancellationToken, params object[] identifierParts )
        {
            // Get a system-wide lock identified by the directory and the identifier parts.
            string lockId = HashHelper.GetIdentifierString( directory, identifierParts ).GetStringHash();

            try
            {
                ISystemLock systemLock = SystemServiceLocator.GetService<ISystemLockProvider>( true ).Get( lockId );

                // When Lock returns false, null is returned and nothing is held.
                if ( systemLock.Lock( timeout, cancellationToken ) )
                {
                    return new Handle( systemLock );
                }
                else
                {
                    return null;
                }
            }
            catch ( Exception e )
            {
                // A pathological error, but we don't want it to fail the build.
                logger.LogWarning( "Cannot acquire lock {0}: {1}.", lockId, e.Message );
                return null;
            }
        }

        private class Handle : IDisposable
        {
            private readonly ISystemLock systemLock;

            public Handle( ISystemLock systemLock )
            {
                this.systemLock = systemLock;
            }

            /// <summary>
            /// If a handle is dropped without Dispose, the finalizer still unlocks and releases the
            /// lock.
            /// </summary>
            ~Handle()
            {
                Dispose( false );
            }

            private void Dispose( bool disposing )
            {
                this.systemLock.Unlock();
                this.systemLock.Dispose();

                if ( disposing )
                {
                    // After an explicit Dispose, suppressing finalization keeps the finalizer from
                    // unlocking a second time.
                    GC.SuppressFinalize( this );
                }
            }

            public void Dispose()
            {
                Dispose( true );
            }
        }
    }
}
