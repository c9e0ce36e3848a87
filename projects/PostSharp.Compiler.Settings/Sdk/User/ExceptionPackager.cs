using System;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Packages exceptions into reports for the vendor. Each program first says who it is.
    /// </summary>
    public static class ExceptionPackager
    {
        /// <summary>The name of the program that reports.</summary>
        public static string ApplicationName { get; private set; }

        /// <summary>The version of the program that reports.</summary>
        public static Version ApplicationVersion { get; private set; }

        /// <summary>The build kind of the program ("Release"…), if given.</summary>
        public static string ApplicationBuild { get; private set; }

        /// <summary>Sets the program name, version and build written into every report.</summary>
        public static void SetApplicationInfo( string name, Version version, string build = null )
        {
            ApplicationName = name;
            ApplicationVersion = version;
            ApplicationBuild = build;
        }
    }
}
