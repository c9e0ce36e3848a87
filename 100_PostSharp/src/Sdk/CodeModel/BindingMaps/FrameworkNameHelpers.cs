/*
 * Builds FrameworkName values, either from a moniker string or from the running CLR's major and
 * minor version under the ".NETFramework" identifier. It also formats a name back into an
 * "Identifier,Version=vX.Y" moniker without its profile.
 */
using System;
using System.Reflection;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.CodeModel.BindingMaps
{
    [Obfuscation( Exclude = true )]
    internal static class FrameworkNameHelpers
    {
        public static FrameworkName FromFrameworkMoniker( string frameworkMoniker )
        {
            return new FrameworkName(frameworkMoniker);
        }

        [Obfuscation( Exclude = true )]
        public static FrameworkName GetNativeFrameworkName()
        {
            // Only major and minor are kept, so the build and revision of the CLR version never
            // appear in the name.
            return new FrameworkName(".NETFramework", 
                new Version(ApplicationInfo.ClrVersion.Major,ApplicationInfo.ClrVersion.Minor));
        }

        public static string ToMonikerNoProfile( this FrameworkName name )
        {
            // For example, identifier ".NETFramework" with version 4.5 gives
            // ".NETFramework,Version=v4.5". Any profile on the name is dropped.
            return string.Format("{0},Version=v{1}", name.Identifier, name.Version);
        }

    }
}
