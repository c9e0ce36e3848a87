namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A thread of the debugged process (a key of the thread-specific breakpoints).
    /// </summary>
    internal interface IRuntimeThread
    {
    }
}
