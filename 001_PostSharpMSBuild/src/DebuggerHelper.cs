/*
 * Asks the runtime to launch a debugger and attach it to the current process.
 */
using System.Diagnostics;
using System.Threading;

namespace PostSharp.MSBuild
{
    public static class DebuggerHelper
    {
        public static void AttachDebugger(CancellationToken cancellationToken = default(CancellationToken))
        {
            Debugger.Launch();
        }
    }
}
