/*
 * Disposable semaphore offering an untimed wait and a millisecond-timed wait, each returning a
 * bool, plus an int-returning Release.
 */
using System;
using System.Reflection;

namespace PostSharp.Platform;

[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemSemaphore : IDisposable
{
    bool WaitOne();

    bool WaitOne( int millisecondsTimeout);

    int Release();
}
