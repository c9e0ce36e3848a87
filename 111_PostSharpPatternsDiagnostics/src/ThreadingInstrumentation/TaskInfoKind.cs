namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    /// <summary>
    /// Enumeration of task relation kinds.
    /// </summary>
    public enum TaskInfoKind
    {
        /// <summary>
        /// The <see cref="TaskInfo"/> is a <c>WhenAny</c>.
        /// </summary>
        WhenAny,

        /// <summary>
        /// The <see cref="TaskInfo"/> is a <c>WhenAll</c>.
        /// </summary>
        WhenAll,

        /// <summary>
        /// The <see cref="TaskInfo"/> has <c>Method</c> and <c>CallerInfo</c> information.
        /// </summary>
        Method,

        /// <summary>
        /// The <see cref="TaskInfo"/> has a <c>Context</c>.
        /// </summary>
        CorrelatedContext
    }
}
