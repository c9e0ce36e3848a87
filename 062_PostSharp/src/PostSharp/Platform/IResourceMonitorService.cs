/*
 * System service that lists processes using the given files; the support flag reports whether that
 * query is available.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Platform;

public interface IResourceMonitorService : ISystemService
{
    bool IsGetProcessesUsingFilesSupported { get; }

    IList<Process> GetProcessesUsingFiles( IList<string> filePaths );
}
