using System;

namespace PostSharp.VisualStudio.Debugging.Server;

/// <summary>
/// The value of a sequence point.
/// </summary>
[Serializable]
public class MethodSequencePoint
{
    public MethodSequencePoint( MethodSequencePointSet parent, int offset, int value )
    {
        this.Parent = parent;
        this.Offset = offset;
        this.Value = value;
    }

    /// <summary>
    /// Gets the <see cref="MethodSequencePointSet"/> that owns the current <see cref="MethodSequencePoint"/>.
    /// </summary>
    public MethodSequencePointSet Parent { get; }

    /// <summary>
    /// Gets the IP offset of the sequence point.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the actual value of the sequence point.
    /// </summary>
    public int Value { get; }
}
