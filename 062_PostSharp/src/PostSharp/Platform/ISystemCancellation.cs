using System;
using System.Reflection;

namespace PostSharp.Platform;

/// <summary>
/// Represents a cancellation operation to be performed by all processes in the machine.
/// </summary>
[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemCancellation : IDisposable
{
    void Cancel();

    /// <summary>
    /// Registered actions respond to Cancel, which may be called from another process.
    /// </summary>
    void RegisterHandler( Action action );
}
