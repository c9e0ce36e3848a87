/*
 * Converts between System.Runtime.Versioning.FrameworkName and NuGet's NuGetFramework, and parses
 * framework name strings with a fallback for one malformed version format. Parse tries the
 * standard constructor first and only rewrites the string when that fails and the text matches
 * incorrectVersionFormat1.
 */
using NuGet.Frameworks;
using System;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using PostSharp.Sdk.Extensibility.Platforms;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    [Obfuscation( Exclude = true )]
    internal static class FrameworkNameExtensions
    {
        public static FrameworkName Parse( string frameworkName)
        {
            try
            {
                return new FrameworkName(frameworkName);
            }
            catch (Exception) when (incorrectVersionFormat1.IsMatch( frameworkName ) )
            {
                // Fix for .NET Core 1.x package "..., Version=v1.0"
                var parts = frameworkName.Split(',');
                // With exactly two comma-separated parts, e.g. ".NETCore,v1.0", the string is
                // rebuilt as ".NETCore,Version=v1.0"; any other shape rethrows the original
                // exception.
                if ( parts.Length == 2 )
                {
                    return new FrameworkName( parts[0] + ",Version=" + parts[1] );
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the same instance when there is no profile; otherwise returns a new name with
        /// only identifier and version.
        /// </summary>
        public static FrameworkName RemoveProfile(this FrameworkName frameworkName)
        {
            if (frameworkName.Profile == null)
            {
                return frameworkName;
            }
            else
            {
                return new FrameworkName(frameworkName.Identifier, frameworkName.Version);
            }
        }

        public static NuGetFramework ToNuGetFramework(this FrameworkName frameworkName)
        {
            if (frameworkName == null)
            {
                return null;
            }
            else
            {
                return new NuGetFramework( frameworkName.Identifier, frameworkName.Version, frameworkName.Profile );
            }
        }

        /// <summary>
        /// With a platform, the result carries the platform's identifier and version in place of
        /// the profile; with a null platform it behaves like the single-argument overload.
        /// </summary>
        public static NuGetFramework ToNuGetFramework(this FrameworkName frameworkName, FrameworkName platform)
        {
            if (platform == null)
            {
                return frameworkName.ToNuGetFramework();
            }
            else
            {
                return new NuGetFramework( frameworkName.Identifier, frameworkName.Version, platform.Identifier, platform.Version );
            }
        }

        /// <summary>
        /// When the PCL case applies, the version comes from NetPortablePlatformInfo, looked up by
        /// profile; otherwise the name is rebuilt from NuGet's DotNetFrameworkName string.
        /// </summary>
        public static FrameworkName ToFrameworkName(this NuGetFramework framework )
        {
            // Workaround a problem where NuGet returns PCL plarforms as .0.0.0
            if ( framework.IsPCL &&
                framework.Version.Major <= 0 &&
                NetPortablePlatformInfo.TryGetVersion( framework.Profile, out var version ) )
            {
                return new FrameworkName( framework.Framework, version, framework.Profile );   
            }
            else
            {
                return new FrameworkName( framework.DotNetFrameworkName );
            }
        }

        /// <summary>
        /// Matched case-insensitively and without anchors, so the pattern only needs to occur
        /// somewhere in the input, e.g. ".NETCore,v1.0".
        /// </summary>
        private static Regex incorrectVersionFormat1 = new Regex(@"\.?[a-z]+,v[0-9\.]+", RegexOptions.IgnoreCase);
    }
}
