namespace PostSharp.Patterns.Formatters;

/// <summary>
/// Base class of <see cref="Formatter{T}"/>.
/// </summary>
public abstract class Formatter
{
    /// <summary>
    /// Protected so that only derived formatter classes can be created.
    /// </summary>
    protected Formatter()
    {
    }
}
