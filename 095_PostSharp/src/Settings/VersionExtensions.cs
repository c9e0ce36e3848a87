/*
 * Strips the revision from a Version, keeping major, minor and any defined build; null in gives
 * null out.
 */
using System;

namespace PostSharp.Settings
{
    public static class VersionExtensions
    {
        public static Version WithoutRevision(this Version version)
        {
            if (version == null)
            {
                return null;
            }
            else if (version.Build < 0)
            {
                // An undefined build reads as -1, which the three-part constructor would reject,
                // so 1.2 stays 1.2.
                return new Version(version.Major, version.Minor);
            }
            else
            {
                return new Version(version.Major, version.Minor, version.Build);
            }
        }
    }
}
