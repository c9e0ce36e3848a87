using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// The metadata reader of a runtime instance: its modules, read once each.
    /// </summary>
    internal interface IReflectionProvider
    {
        IRuntimeInstance RuntimeInstance { get; }

        IRuntimeProcess Process { get; }

        IReflectedModule GetModule(IRuntimeModuleInstance runtimeModule);

        /// <summary>
        /// The module of the core library (<c>System.Private.CoreLib</c> or <c>mscorlib</c>), or <c>null</c>.
        /// </summary>
        IReflectedModule GetCoreModule();

        /// <summary>
        /// The module of the runtime library, or <c>null</c> where the process has not loaded it.
        /// </summary>
        IReflectedModule GetPostSharpModule();
    }
}
