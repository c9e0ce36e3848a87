/*
 * Reports the lookup of processes using files as unsupported and answers every request with null
 * instead of a process list.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Platform.NetStandard
{
    internal class NetStandardDisabledResourceMonitorService : IResourceMonitorService
    {
        public bool IsGetProcessesUsingFilesSupported => false;

        public IList<Process>? GetProcessesUsingFiles(IList<string> filePaths)
        {
            return null;
        }
    }
}
