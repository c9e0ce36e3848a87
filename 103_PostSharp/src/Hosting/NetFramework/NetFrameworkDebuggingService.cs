/*
 * Implements the debugging service by asking the runtime to launch and attach a debugger.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System.Diagnostics;
    using PostSharp.Platform;

    internal class NetFrameworkDebuggingService : IDebuggingService
    {
        public void Launch()
        {
            Debugger.Launch();
        }
    }
}
