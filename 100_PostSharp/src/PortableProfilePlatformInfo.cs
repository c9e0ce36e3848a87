/*
 * Describes a portable-profile platform with no processor architecture and resolves its framework
 * references from a list of names. It also exposes a lookup of installed portable profiles. That
 * table is built lazily by scanning the .NETPortable reference-assemblies directory and maps each
 * profile directory name to the version of its parent "v*" folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;

internal abstract class PortableProfilePlatformInfo : PlatformInfo
{
    /// <summary>
    /// The 32-bit ProgramFiles(x86) location is preferred, with ProgramFiles as the fallback.
    /// </summary>
    private static readonly string portableReferenceAssembliesDirectory = Path.Combine(
        Environment.GetEnvironmentVariable( "ProgramFiles(x86)" ) ?? Environment.GetEnvironmentVariable( "ProgramFiles" ),
        "Reference Assemblies", "Microsoft", "Framework", ".NETPortable" );

    /// <summary>
    /// The scan runs at most once, on first access to Value; a missing directory yields an empty
    /// table.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Version>> knownProfiles =
        new Lazy<IReadOnlyDictionary<string, Version>>( () =>
        {
            var profiles = new Dictionary<string, Version>();

            if ( !Directory.Exists( portableReferenceAssembliesDirectory ) )
            {
                return profiles;
            }

            foreach ( var versionDirectory in Directory.EnumerateDirectories( portableReferenceAssembliesDirectory, "v*" ) )
            {
                // Strips the leading "v", so "v4.5" parses as 4.5; names that do not parse are
                // skipped.
                if ( Version.TryParse( Path.GetFileName( versionDirectory ).Substring( 1 ), out var version ) )
                {
                    var profileDirectory = Path.Combine( versionDirectory, "Profile" );

                    if ( Directory.Exists( profileDirectory ) )
                    {
                        foreach ( var profile in Directory.EnumerateDirectories( profileDirectory ) )
                        {
                            // Keys are profile directory names. The same name under two version
                            // folders makes Add throw, since Dictionary.Add rejects duplicate
                            // keys.
                            profiles.Add( Path.GetFileName( profile ), version );
                        }
                    }
                }
            }

            return profiles;
        } );

    /// <summary>
    /// Returns false when the profile was not found by the scan, including when the directory does
    /// not exist.
    /// </summary>
    public static bool TryGetProfileVersion( string profileName, out Version version )
    {
        return knownProfiles.Value.TryGetValue( profileName, out version );
    }

    internal PortableProfilePlatformInfo( PlatformInfoFactory factory, FrameworkName frameworkName ) : base(
        factory, frameworkName,
        AssemblyProcessorArchitecture.None )
    {
    }

    private protected override IEnumerable<FrameworkProjectReference>? GetFrameworkReferences( IPlatformContext context,
        IReadOnlyList<string>? frameworkReferenceNames )
    {
        // As with other platforms, a null name list means null rather than an empty sequence.
        if ( frameworkReferenceNames == null )
        {
            return null;
        }
        else
        {
            return GetPcpFrameworkReferences( frameworkReferenceNames );
        }
    }
}
