namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// What an instrumented breakpoint marks in a woven method.
    /// </summary>
    internal enum BreakpointKind
    {
        /// <summary>The aspect's exit (sequence point 0xFEEFE9).</summary>
        Exit,

        /// <summary>The first sequence point of the target (source) method.</summary>
        Target,

        /// <summary>The entry into a binding method (sequence point 0xFEEFEC).</summary>
        Binding,

        /// <summary>A step into the target.</summary>
        StepInto
    }
}
