using System.Reflection;

namespace PostSharp.Platform;

/// <summary>
/// Represents an ambiant service implemented by the host and allowing the creation of <see cref="ISystemCancellation"/>
/// objects that can be accessed by other processes.
/// </summary>
[Obfuscation( Exclude = true, ApplyToMembers = true )]
public interface ISystemCancellationProvider : ISystemService
{
    /// <summary>
    /// Creates a new cancellation objects, unless one already exists with the same name.
    /// </summary>
    /// <param name="name">Name of the cancellation object, which also identifies it system-wide.</param>
    ISystemCancellation Create( string name );

    /// <summary>
    /// Opens a cancellation object already created under this name, whereas Create makes one when
    /// none exists.
    /// </summary>
    ISystemCancellation GetExisting( string name );
}
