using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    // The debugger client (034) gets the debugger extension's wrappers of the engine's runtime and module instances as
    // extension methods (instructionAddress.ModuleInstance.Get()); 093 declares them as the wrappers' static Get. In
    // no part; written from those calls.
    internal static class DkmWrapperExtensions
    {
        public static IRuntimeInstance Get( this DkmClrRuntimeInstance runtimeInstance ) => DkmClrRuntimeInstanceWrapper.Get( runtimeInstance );

        public static IRuntimeModuleInstance Get( this DkmClrModuleInstance moduleInstance ) => DkmClrModuleInstanceWrapper.Get( moduleInstance );
    }
}
