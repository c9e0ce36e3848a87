using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A module of the debuggee.
    /// </summary>
    internal interface IReflectedModule
    {
        IRuntimeModuleInstance RuntimeModuleInstance { get; }
    }
}
