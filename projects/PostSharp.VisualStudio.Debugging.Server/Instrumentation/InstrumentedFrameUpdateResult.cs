namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// What updating an instrumented frame with its new position found.
    /// </summary>
    internal enum InstrumentedFrameUpdateResult
    {
        /// <summary>The frame did not move, or its position is not known.</summary>
        None,

        /// <summary>The frame moved.</summary>
        Updated,

        /// <summary>The frame reached the aspect's finally block: its instrumentation is over.</summary>
        Expired
    }
}
