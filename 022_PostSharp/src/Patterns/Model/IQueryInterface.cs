namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Minimum interface required for interface implementation.
    /// </summary>
    public interface IQueryInterface
    {
        /// <summary>
        /// Gets an interface of the current object.
        /// </summary>
        /// <typeparam name="T">Interface type to be retrieved.</typeparam>
        /// <returns>An object whose type is <typeparamref name="T"/>.</returns>
        T QueryInterface<T>() where T : class;
    }
}
