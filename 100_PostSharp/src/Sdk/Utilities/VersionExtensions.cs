/*
 * Helpers that treat a missing or all-zero System.Version as no version, and cut a version down to
 * two or three components.
 */
using System;

namespace PostSharp.Sdk.Utilities
{
    internal static class VersionExtensions
    {
        public static bool IsNullOrZero(this Version version)
        {
            // Unset Build and Revision components read as -1, so a version built from two parts,
            // such as 0.0, does not count as zero here.
            return version == null ||
                (version.Major == 0 && version.Minor == 0 && version.Build == 0 && version.Revision == 0);
        }

        public static Version GetNullOrNonZero(this Version version)
        {
            return version.IsNullOrZero() ? null : version;
        }

        /// <summary>
        /// Trim <see cref="Version"/> to provided number of valid positions.
        /// </summary>
        public static Version Trim(this Version version, int validPositions)
        {
            switch (validPositions)
            {
                case 2:
                    return new Version(version.Major, version.Minor);
                case 3:
                    return new Version(version.Major, version.Minor, version.Build);
                default:
                    throw new ArgumentException($"Invalid number of valid positions: {validPositions}", nameof(validPositions));
            }
        }
    }
}
