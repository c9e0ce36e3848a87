namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents a model object that exposes a parent, or <c>null</c> if the object has no parent.
    /// </summary>
    public interface IParentable
    {
        /// <summary>
        /// Gets the parent of the current object, or <c>null</c> if the object has no parent.
        /// </summary>
        object Parent { get; }
    }
}
