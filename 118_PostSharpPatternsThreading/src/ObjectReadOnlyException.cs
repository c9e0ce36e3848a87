using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Threading;

/// <summary>
/// Exception thrown when attempting to write to a read-only object.
/// </summary>
[Serializable]
public sealed class ObjectReadOnlyException : Exception
{
    /// <summary>
    /// Initializes a new <see cref="ObjectReadOnlyException"/>.
    /// </summary>
    public ObjectReadOnlyException() : this("The object is frozen and cannot be modified.")
    {
    }

    /// <summary>
    /// Initializes a new <see cref="ObjectReadOnlyException"/>.
    /// </summary>
    public ObjectReadOnlyException(string message) : base(message)
    {
    }


    /// <summary>
    /// Initializes a new <see cref="ObjectReadOnlyException"/>.
    /// </summary>
    public ObjectReadOnlyException(string message, Exception inner) : base(message, inner)
    {
    }

    private ObjectReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
