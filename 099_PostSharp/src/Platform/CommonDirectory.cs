namespace PostSharp.Platform
{
    /// <summary>
    /// Provides access to the instance of <see cref="ICommonDirectory"/> on the current system service.
    /// </summary>
    public static class CommonDirectory
    {
        /// <summary>
        /// Gets the directory where the application or framework binaries are located.
        /// </summary>
        public static string Binary => SystemServiceLocator.GetService<ICommonDirectoryProvider>().BinaryDirectory;


        /// <summary>
        /// Gets the directory where caching files are located.
        /// </summary>
        public static string Cache => SystemServiceLocator.GetService<ICommonDirectoryProvider>().CacheDirectory;


        /// <summary>
        /// Gets the directory where spooling takes place.
        /// </summary>
        public static string Spool => SystemServiceLocator.GetService<ICommonDirectoryProvider>().SpoolDirectory;

        /// <summary>
        /// Gets the directory where default application and framework configuration files are located.
        /// </summary>
        public static string Config => SystemServiceLocator.GetService<ICommonDirectoryProvider>().ConfigDirectory;

        /// <summary>
        /// Gets the directory where user application and framework configuration files are located.
        /// </summary>
        public static string UserConfig => SystemServiceLocator.GetService<ICommonDirectoryProvider>().UserConfigDirectory;

        /// <summary>
        /// Gets the directory where temporary files are stored.
        /// </summary>
        public static string Temp => SystemServiceLocator.GetService<ICommonDirectoryProvider>().TempDirectory;

        /// <summary>
        /// Gets the directory where log files are generated. Files can be logged in addition to console output
        /// on environment without console.
        /// </summary>
        public static string Log => SystemServiceLocator.GetService<ICommonDirectoryProvider>().LogDirectory;


        /// <summary>
        /// Gets the directory where cross-process files are stored.
        /// </summary>
        public static string Dependency => SystemServiceLocator.GetService<ICommonDirectoryProvider2>(required: false)?.DependencyDirectory;
    }
}
