using System;
using System.Reflection;
using System.Threading;

namespace PostSharp.Platform;

/// <summary>
/// Represents a named lock that can acquire locks on all host instances throughout the machine.
/// </summary>
[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemLock : IDisposable
{
    /// <summary>
    /// Returns false if the lock is not taken in time; call Unlock only after true.
    /// </summary>
    bool Lock( TimeSpan timeout, CancellationToken cancellationToken );

    void Unlock();
}
