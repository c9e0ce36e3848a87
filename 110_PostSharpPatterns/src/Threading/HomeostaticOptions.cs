using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Defines options that affects the meaning of a <see cref="Homeostatic"/> aspect.
    /// </summary>
    [Flags]
    public enum HomeostaticOptions
    {
        /// <summary>
        /// No concurrency control object is needed (this is very rare).
        /// </summary>
        Default = 0,

        /// <summary>
        /// <para>Creates a private concurrency controller for the current object.</para>
        /// <para>This is often required when defining interface-based concurrency control aspects,
        /// in which case the private concurrency controller declares the interface.</para>
        /// </summary>
        RequiresOwnAccessController = 1
    }
}
