namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    /// <summary>
    /// Where a component of the extension runs: in the IDE, or in the debugged machine's monitor (which alone reaches the
    /// debuggee's CorDebug objects).
    /// </summary>
    internal enum DkmComponentType
    {
        IDE,
        Monitor
    }
}
