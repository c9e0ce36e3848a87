using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Contexts in which reflection objects can be loaded.
    /// </summary>
    [Flags]
    public enum ReflectionLoadOptions
    {
        /// <summary>
        /// No context.
        /// </summary>
        None = 0,

        /// <summary>
        /// Load for execution.
        /// </summary>
        ForExecution = 1,

        /// <summary>
        /// Load for reflection only.
        /// </summary>
        ForReflectionOnly = 2,

        /// <summary>
        /// All contexts.
        /// </summary>
        All = ~0,
    }
}
