namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents an object that implements a given interface in a dynamic manner. This interface is
    /// typically implemented by proxy objects.
    /// </summary>
    /// <remarks>
    /// Type casts and interface queries may work on an object that implements <see cref="IDynamicInterface"/>
    /// as long as no other, more explicit casting or query interface methods are encountered in the call stack.
    /// </remarks>
    public interface IDynamicInterface
    {
        /// <summary>
        /// Gets the object that implements the dynamic interface.
        /// </summary>
        object Object { get; }
    }
}
