using System.Reflection;

namespace PostSharp.Platform;

/// <summary>
/// Represents an ambiant service implemented by the host and allowing it to create mutually exclusive locks
/// on all host instances throughout the machine.
/// </summary>
[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemLockProvider : ISystemService
{
    /// <summary>
    /// The identifier names the lock machine-wide, so equal identifiers share one lock.
    /// </summary>
    ISystemLock Get( string identifier );
}
