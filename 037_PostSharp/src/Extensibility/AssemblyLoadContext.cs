namespace PostSharp.Extensibility
{
    /// <summary>
    /// Defines the context in which an assembly is loaded.
    /// </summary>
    public enum AssemblyLoadContext
    {
        /// <summary>
        /// The assembly is loaded only for reflection purposes.
        /// </summary>
        Reference,

        /// <summary>
        /// The assembly is loaded for reflection purposes and its code can be executed.
        /// </summary>
        Runtime
    }
}
