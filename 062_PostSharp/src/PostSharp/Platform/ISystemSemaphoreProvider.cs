/*
 * Gets a named semaphore with initial and maximum counts; the out flag createdNew reports whether
 * it was newly created.
 */
using System.Reflection;

namespace PostSharp.Platform;

[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemSemaphoreProvider : ISystemService
{
    ISystemSemaphore Get( int initialCount, int maximumCount, string name, out bool createdNew );
}
