/*
 * Holds an immutable set of eight directories: binaries, cache, spool, machine and user
 * configuration, temporary files, logs and dependencies. The constructor stores each argument as
 * given, with no checks, so a null or relative path passes unchanged to whoever reads the
 * property.
 */
namespace PostSharp.Platform.Neutral
{
    internal sealed class CommonDirectoryProvider : ICommonDirectoryProvider2
{
    /// <summary>
    /// All eight parameters are strings, so swapping two arguments still compiles; the order must
    /// match the property each one feeds.
    /// </summary>
    public CommonDirectoryProvider(string binaryDirectory, string cacheDirectory, string spoolDirectory, string configDirectory, string userConfigDirectory, string tempDirectory, string logDirectory, string dependencyDirectory)
    {
        this.BinaryDirectory = binaryDirectory;
        this.CacheDirectory = cacheDirectory;
        this.SpoolDirectory = spoolDirectory;
        this.ConfigDirectory = configDirectory;
        this.UserConfigDirectory = userConfigDirectory;
        this.TempDirectory = tempDirectory;
        this.LogDirectory = logDirectory;
        this.DependencyDirectory = dependencyDirectory;
    }

    public string BinaryDirectory { get; }

    public string CacheDirectory { get; }

    public string SpoolDirectory { get; }

    public string ConfigDirectory { get; }

    public string UserConfigDirectory { get; }

    public string TempDirectory { get; }

    public string LogDirectory { get; }

    public string DependencyDirectory { get; }
}
}
