namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// The debugged process, as the engine gives it.
    /// </summary>
    internal interface IRuntimeProcess
    {
        /// <summary>
        /// Whether the debugger shows only the user's code (Just My Code).
        /// </summary>
        bool IsJustMyCodeEnabled { get; }
    }
}
