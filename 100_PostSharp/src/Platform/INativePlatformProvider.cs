/*
 * Declares a system service that reports the native framework name, the native platform name and
 * the processor architecture.
 */
using System.Runtime.Versioning;
using PostSharp.Reflection;

namespace PostSharp.Platform
{
    internal interface INativePlatformProvider : ISystemService
    {
        FrameworkName NativeFrameworkName { get; }

        FrameworkName NativePlatformName { get; }

        AssemblyProcessorArchitecture NativeProcessorArchitecture { get; }
    }
}
