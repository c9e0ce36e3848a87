/*
 * Holds the logger, tools framework and tools directory that tools extraction reads through
 * IBuildSettingsProvider; each value is fixed at construction.
 */
using NuGet.Frameworks;

namespace PostSharp.MSBuild;

using PostSharp.Compiler;
using PostSharp.Compiler.Client;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

public class ExtractBuildSettingsProvider : IBuildSettingsProvider
{
    public ILogger Logger { get; }

    public string ToolsDirectory { get; }

    public NuGetFramework ToolsFramework { get; }

    public int MutexTimeout { get; }

    public ExtractBuildSettingsProvider(
        ILogger logger,
        NuGetFramework toolsFramework,
        string toolsDirectory )
    {
        this.Logger = logger;
        this.ToolsFramework = toolsFramework;
        this.ToolsDirectory = toolsDirectory;
        // Ten minutes in milliseconds: 10 × 60 × 1000 = 600000.
        this.MutexTimeout = 10 * 60 * 1000;
    }
}
