namespace PostSharp.Aspects
{
    /// <summary>
    /// Interface that must be implemented by polymorphically introduced interfaces.
    /// Do not implement this interface in your source code.
    /// </summary>
    /// <typeparam name="T">Type that implements this interface.</typeparam>
    [System.ObsoleteAttribute]
    public interface IComposed<T>
    {
        /// <summary>
        /// Returns the implementation of this interface, or <c>null</c> if <paramref name="credentials"/> are invalid or
        /// if <see cref="InstanceCredentials.Null"/> was provided.
        /// </summary>
        /// <param name="credentials">Credentials of the caller.</param>
        /// <returns>The implementation of this interface, or <c>null</c>.</returns>
        T GetImplementation( InstanceCredentials credentials );
    }
}
