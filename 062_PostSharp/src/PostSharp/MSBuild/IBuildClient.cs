/*
 * Declares the settings an MSBuild build client supplies: task inputs such as target framework and
 * intermediate directory, .NET SDK details, framework reference items, and the tool's own
 * directories and switches. IBuildClient extends IBuildSettingsProvider, which holds the smaller
 * set of logger, tools directory, tools framework and mutex timeout. ReadyToRunDisabled is the
 * only property with a setter, so a consumer can change it after reading it.
 */
using NuGet.Frameworks;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild;

interface IBuildClient : IBuildSettingsProvider
{
#pragma warning disable SA1516 // Make modifiers consistent
                              // BuildTask properties
    string TargetFramework { get; }

    /// <summary>
    /// Nullable, so consumers must handle a missing architecture value.
    /// </summary>
    string? ProcessorArchitecture { get; }

    string IntermediateDirectory { get; }

    // .NET Core specific
    string ProjectAssetsFile { get; }
#pragma warning restore SA1516 // Make modifiers consistent
    string? AdditionalDepsFiles { get; }

    string? AdditionalProbingPaths { get; }

    bool NoProjectAssetsFile { get; }

    string NetCoreSdkVersion { get; }

    string NetCoreSdkDirectory { get; }

    string NetCoreSdkRuntimeIdentifier { get; }

#pragma warning disable SA1516 // Make modifiers consistent
    /// <summary>
    /// Writable, unlike every other member here, so its value can change during use.
    /// </summary>
    bool ReadyToRunDisabled { get; set; }
#pragma warning restore SA1516 // Make modifiers consistent

    Item[] KnownFrameworkReferences { get; }

    Item[] FrameworkReferences { get; }

    string ToolsRuntimeVersion { get; }

    // Ours
    string BinaryDirectory { get; }

    string CacheDirectory { get; }

    string DependencyDirectory { get; }

    string ConfigDirectory { get; }

    string UserConfigDirectory { get; }

    string TempDirectory { get; }

    string LogDirectory { get; }

    bool DependencyRestoreDisabled { get; }

    /// <summary>
    /// Nullable, unlike the SDK directory strings above.
    /// </summary>
    string? NetCoreRoot { get; }

    bool UnsupportedSdkWarningDisabled { get; }

    bool UseLinksIfPossible { get; }
}

interface IBuildSettingsProvider
{
    ILogger Logger { get; }

    string ToolsDirectory { get; }

    NuGetFramework ToolsFramework { get; }

#pragma warning disable SA1516 // Make modifiers consistent
    int MutexTimeout { get; }
#pragma warning restore SA1516 // Make modifiers consistent
}
