/*
 * Acquires a named system-wide lock whose name is a hash of the directory and identifier parts, so
 * callers that pass equal values share one lock. It returns a handle to dispose for release, or
 * null when Lock returns false or anything in the try throws, in which case handleException
 * receives the lock name and the exception.
 */
using System;
using System.Threading;
using PostSharp.Platform;

namespace PostSharp.Platform.Utilities
{
    public static class SystemLockHelper
    {
        public static IDisposable Acquire(string directory, TimeSpan timeout, CancellationToken cancellationToken, Action<string, Exception> handleException, params object[] identifierParts)
        {
            // Hashing happens outside the try, so a failure here reaches the caller instead of
            // handleException.
            var name = HashHelper.GetStringHash(HashHelper.GetIdentifierString(directory, identifierParts));

            try
            {
                var systemLock = SystemServiceLocator.GetService<ISystemLockProvider>().Get(name);

                if (systemLock.Lock(timeout, cancellationToken))
                {
                    return new SystemLockHandle(systemLock);
                }
                return null;
            }
            catch (Exception x)
            {
                handleException(name, x);

                return null;
            }
        }
    }
}
