/*
 * Pauses until a debugger attaches, logging a warning with the current process id, then polling
 * every 200 ms.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using System.Diagnostics;
using System.Threading;

namespace PostSharp.Platform.NetStandard20
{
    class NetStandardDebuggingService : IDebuggingService
    {
        public void Launch()
        {
            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Warning, "PS0272", new object[] { Process.GetCurrentProcess().Id });

            while (!Debugger.IsAttached)
            {
                // Build cancellation is the only way out of this loop besides attaching a
                // debugger.
                BuildCancellationManager.CancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(200);
            }
        }
    }
}
