/*
 * Reports counters for a concurrency controller: access acquisitions, synchronous waits and
 * asynchronous awaits, with the ticks spent in each, plus a Waiting event.
 */
using System;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Exposes performance events about injection of threading.
    /// </summary>
    [ExplicitCrossPackageInternal]
    internal interface IConcurrencyControllerDiagnostics
    {
        long Acquisitions { get; }
        event EventHandler Waiting;

        long Waits { get; }

        long WaitingTicks { get; }

        long Awaits { get; }

        long AwaitingTicks { get; }
    }
}
