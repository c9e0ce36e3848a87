namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A module loaded in an application domain of a runtime instance.
    /// </summary>
    internal interface IRuntimeModuleInstance
    {
        IRuntimeInstance RuntimeInstance { get; }

        IRuntimeAppDomain AppDomain { get; }

        string Name { get; }

        bool IsUnloaded { get; }
    }
}
