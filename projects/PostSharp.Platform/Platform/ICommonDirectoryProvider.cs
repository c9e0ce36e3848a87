namespace PostSharp.Platform
{
    /// <summary>
    /// Gives the well-known directories that <see cref="CommonDirectory"/> exposes.
    /// </summary>
    public interface ICommonDirectoryProvider : ISystemService
    {
        string BinaryDirectory { get; }

        string CacheDirectory { get; }

        string SpoolDirectory { get; }

        string ConfigDirectory { get; }

        string UserConfigDirectory { get; }

        string TempDirectory { get; }

        string LogDirectory { get; }
    }

    /// <summary>
    /// Adds the directory of cross-process files (packages) to <see cref="ICommonDirectoryProvider"/>.
    /// </summary>
    public interface ICommonDirectoryProvider2 : ICommonDirectoryProvider
    {
        string DependencyDirectory { get; }
    }
}
