using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    /// <summary>
    /// The versions of the portable-library profiles (the folders <c>Profile\…</c> of the .NETPortable reference assemblies),
    /// which <c>FrameworkNameExtensions.ToFrameworkName</c> reads for a PCL framework that NuGet gives without version.
    /// 100's platform object of this name (<c>Sdk/Extensibility/Platforms/NetPortablePlatformInfo.cs</c>, whose static part this
    /// is) waits with the platform layer (<c>PlatformInfo</c>, <c>FrameworkProjectReference</c>).
    /// </summary>
    internal static class NetPortablePlatformInfo
    {
        private static readonly string referenceAssembliesPath = Path.Combine(
            Environment.GetEnvironmentVariable( "ProgramFiles(x86)" ) ?? Environment.GetEnvironmentVariable( "ProgramFiles" ) ?? "",
            "Reference Assemblies", "Microsoft", "Framework", ".NETPortable" );

        private static readonly Lazy<IReadOnlyDictionary<string, Version>> versionPerProfile = new Lazy<IReadOnlyDictionary<string, Version>>( () =>
        {
            Dictionary<string, Version> dictionary = new Dictionary<string, Version>();
            if ( !Directory.Exists( referenceAssembliesPath ) )
                return dictionary;

            foreach ( string versionDirectory in Directory.EnumerateDirectories( referenceAssembliesPath, "v*" ) )
            {
                if ( Version.TryParse( Path.GetFileName( versionDirectory ).Substring( 1 ), out Version version ) )
                {
                    string profiles = Path.Combine( versionDirectory, "Profile" );
                    if ( Directory.Exists( profiles ) )
                    {
                        foreach ( string profile in Directory.EnumerateDirectories( profiles ) )
                            dictionary.Add( Path.GetFileName( profile ), version );
                    }
                }
            }

            return dictionary;
        } );

        public static bool TryGetVersion( string profile, out Version version ) => versionPerProfile.Value.TryGetValue( profile, out version );
    }
}
