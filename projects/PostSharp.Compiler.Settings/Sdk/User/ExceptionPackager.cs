using System;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Packages exceptions into reports for the vendor. Each program first says who it is; the reports it writes
    /// name that program.
    /// </summary>
    public static class ExceptionPackager
    {
        private static string applicationName;
        private static Version applicationVersion;
        private static string applicationBuild;

        /// <summary>Sets the program name, version and build (Release…) written into every report.</summary>
        public static void SetApplicationInfo( string name, Version version, string build = null )
        {
            applicationName = name;
            applicationVersion = version;
            applicationBuild = build;
        }
    }
}
