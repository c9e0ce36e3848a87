/*
 * Lock timeout strategy that throws a TimeoutException naming the cache key, with the message
 * formatted in invariant culture.
 */
using System;
using System.Globalization;

namespace PostSharp.Patterns.Caching.Locking;

internal sealed class DefaultAcquireLockTimeoutStrategy : IAcquireLockTimeoutStrategy
{
    public void OnTimeout(string key) => throw new TimeoutException(string.Format((IFormatProvider) CultureInfo.InvariantCulture, "Timeout when attempting to acquire a lock on the cache item ${0}.", (object) key));
}
