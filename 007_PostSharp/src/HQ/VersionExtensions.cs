/*
 * Drops the revision from a Version and passes null through unchanged.
 */
using System;

namespace PostSharp.HQ
{
    public static class VersionExtensions
    {
        public static Version WithoutRevision( this Version version )
        {
            if ( version == null )
            {
                return null;
            }

            // An undefined Build is -1, so 1.2 stays 1.2 rather than becoming 1.2.0.
            return version.Build < 0 ? new Version( version.Major, version.Minor ) : new Version( version.Major, version.Minor, version.Build );
        }
    }
}
