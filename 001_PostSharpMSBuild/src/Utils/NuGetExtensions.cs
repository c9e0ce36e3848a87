using NuGet.Frameworks;
using System;

namespace PostSharp.MSBuild.Utils
{
    public static class NuGetExtensions
    {
        /// <summary>
        /// Removes platform from a framework's moniker (e.g. "net5.0-windows" becomes "net5.0").
        /// </summary>
        public static NuGetFramework StripPlatform(this NuGetFramework framework)
        {
            // Only a non-empty platform is dropped, and its platform version goes with it:
            // net5.0-windows7.0 becomes net5.0.
            if (!string.IsNullOrEmpty(framework.Platform))
            {
                return new NuGetFramework(framework.Framework, framework.Version);
            }
            else
            {
                return framework;
            }
        }

        /// <summary>
        /// Normalize a framework to correct versions for platforms where version is missing from the moniker (e.g. net5.0-windows => net5.0-windows7.0)
        /// </summary>
        public static NuGetFramework Normalize(this NuGetFramework targetFramework)
        {
            // A platform with a zero version counts as version-less. Monikers without a platform,
            // or with an explicit platform version, are returned unchanged.
            if (!string.IsNullOrEmpty(targetFramework.Platform) && targetFramework.PlatformVersion == new Version(0, 0, 0, 0))
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(targetFramework.Platform, "Windows"))
                {
                    // Windows is matched case-insensitively and is the only version-less platform
                    // given a default, 7.0.
                    return new NuGetFramework(targetFramework.Framework, targetFramework.Version, targetFramework.Platform, new Version(7, 0));
                }
                else
                {
                    // Any other version-less platform throws rather than keep a zero platform
                    // version.
                    throw new NotSupportedException($"Unsupported version-less platform kind \"{targetFramework.Platform}\".");
                }
            }
            else
            {
                return targetFramework;
            }
        }
    }


}
