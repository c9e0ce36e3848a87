namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// An application domain of a runtime instance (a key of the async frames kept per domain).
    /// </summary>
    internal interface IRuntimeAppDomain
    {
    }
}
