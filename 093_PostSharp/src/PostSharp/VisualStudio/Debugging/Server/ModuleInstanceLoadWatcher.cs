/*
 * Records, per debugged process, whether its main module has loaded, keeping the flag in one
 * static thread-safe map keyed by the process's unique id and shared by all instances. The base
 * class reads and sets it through the two overrides.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Constants;
using Microsoft.VisualStudio.Debugger.Evaluation;
using PostSharp.VisualStudio.Debugging.Common;
using System;
using System.Collections.Concurrent;

namespace PostSharp.VisualStudio.Debugging.Server;

public class ModuleInstanceLoadWatcher : ModuleInstanceLoadWatcherBase
{
    private static readonly ConcurrentDictionary<Guid, bool> _processToMainModule = new();

    /// <summary>
    /// Lets other code query the same map; a process with no entry reads as not loaded.
    /// </summary>
    public static bool IsMainModuleLoaded(DkmProcess process) => _processToMainModule.TryGetValue(process.UniqueId, out var loaded) && loaded;

    protected override bool GetMainModuleLoaded(DkmProcess process)
        => _processToMainModule.TryGetValue(process.UniqueId, out var loaded) && loaded;
    
    protected override void SetMainModuleLoaded(DkmProcess process)
    {
        _processToMainModule[process.UniqueId] = true;
    }
}
