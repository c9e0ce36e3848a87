using System;

namespace PostSharp.HQ
{
    /// <summary>
    /// A placeholder class for all version related extension methods.
    /// </summary>
    public static class VersionExtensions
    {
        public static Version WithoutRevision(this Version version)
        {
            if (version == null)
            {
                return null;
            }

            if (version.Build < 0)
            {
                return new Version(version.Major, version.Minor);
            }

            return new Version(version.Major, version.Minor, version.Build);
        }
    }
}
