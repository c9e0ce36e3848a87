/*
 * Loads an XML document of installed frameworks and their reference-assembly directories, keeping
 * a map from framework name to directories and a case-insensitive reverse map from directory to
 * framework. Path queries try the given path, then its parent directory. A framework with no entry
 * yields null. The first time such a framework is requested, warning PS0219 is raised, unless it
 * is a portable framework under Visual Studio 16.0 or later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;
using NuGet.Versioning;
using PostSharp.Extensibility;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms;

public sealed class SdkAssemblyRepository : IService
{
    /// <summary>
    /// Hash of the document text; stays null when no document path is given.
    /// </summary>
    public string Hash { get; private set; }
    private readonly Dictionary<FrameworkName, FrameworkInfo> frameworks;
    /// <summary>
    /// Frameworks already reported missing, so each one is warned about at most once.
    /// </summary>
    private readonly HashSet<FrameworkName> missingTargetingPackWarnings;
    private readonly Dictionary<string, FrameworkName> referenceDirectoryToFrameworkNameMap;
    /// <summary>
    /// Null when no version string was given or when it did not parse.
    /// </summary>
    private readonly NuGetVersion visualStudioVersion;


    public SdkAssemblyRepository( string installedFrameworkDocumentPath, string visualStudioVersionString )
    {
        this.frameworks = new Dictionary<FrameworkName, FrameworkInfo>();
        this.referenceDirectoryToFrameworkNameMap =
            new Dictionary<string, FrameworkName>( StringComparer.OrdinalIgnoreCase );
        this.missingTargetingPackWarnings = new HashSet<FrameworkName>();

        using var activity = EarlyTrace.AssemblyBinder
                                    ?.Activity( "Initializing SdkAssemblyRepository" );

        if ( !string.IsNullOrEmpty( installedFrameworkDocumentPath ) )
        {
            EarlyTrace.AssemblyBinder?.WriteLine(
                "Reading from {0}.",
                installedFrameworkDocumentPath );
            string sddText = File.ReadAllText( installedFrameworkDocumentPath );
            // Hashed from the text read once, so the hash matches exactly what was parsed.
            this.Hash = HashHelper.GetStringHash( sddText );

            using var sr = new StringReader( sddText );

            var sdd = XDocument.Load( sr );

            foreach ( var frameworkSdd in sdd.Root.Elements() )
            {
                var frameworkInfo = new FrameworkInfo();
                // Each root child needs Identifier and Version attributes, and Version must parse
                // as System.Version, such as "4.7.2".
                var frameworkName = new FrameworkName(
                    frameworkSdd.Attribute( "Identifier" ).Value,
                    new Version( frameworkSdd.Attribute( "Version" ).Value ) );
                // Add throws if two entries have the same identifier and version.
                this.frameworks.Add( frameworkName, frameworkInfo );

                foreach ( var referenceDirectory in frameworkSdd.Element( "ReferenceAssemblies" )
                                                                .Elements( "Directory" ) )
                {
                    string directory = referenceDirectory.Attribute( "Location" ).Value;
                    frameworkInfo.Directories.Add( directory );
                    // Indexer assignment means a directory listed under several frameworks maps to
                    // the last one read.
                    this.referenceDirectoryToFrameworkNameMap[directory] = frameworkName;

                    EarlyTrace.AssemblyBinder
                              ?.WriteLine( "{0}: {1}", frameworkName, directory );
                }
            }
        }
        else
        {
            EarlyTrace.AssemblyBinder?.WriteLine( "No Installed Framework Document found." );
        }

        if ( visualStudioVersionString != null )
        {
            NuGetVersion.TryParse( visualStudioVersionString, out this.visualStudioVersion );
        }

    }

    public bool IsReferenceDirectory( string path )
    {
        // Matches a reference directory itself or any file directly inside one, e.g. a dll path
        // whose parent directory is listed.
        return this.referenceDirectoryToFrameworkNameMap.ContainsKey( path )
               || this.referenceDirectoryToFrameworkNameMap.ContainsKey( Path.GetDirectoryName( path ) );
    }

    public FrameworkName GetFrameworkNameFromPath( string path )
    {
        this.referenceDirectoryToFrameworkNameMap.TryGetValue( path, out var name );
        if ( name == null )
        {
            this.referenceDirectoryToFrameworkNameMap.TryGetValue( Path.GetDirectoryName( path ), out name );
        }

        return name;
    }

    public IReadOnlyList<string> GetReferenceAssemblyDirectories(FrameworkName framework)
    {
        // The profile is dropped because names read from the document carry only an identifier and
        // a version.
        framework = framework.RemoveProfile();

        if ( this.frameworks.TryGetValue( framework, out var info ) )
        {
            return info.Directories;
        }
        else if ( this.missingTargetingPackWarnings.Add( framework ) )
        {
            bool error = false;
            // Portable frameworks with Visual Studio 16.0 or later skip the warning.
            if ( framework.Identifier == ".NETPortable" && this.visualStudioVersion != null && this.visualStudioVersion >= NuGetVersion.Parse("16.0"))
            {
                error = true;
            }

            if ( !error )
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Warning, "PS0219", framework);
            }
        }

        // Reached for any unknown framework, whether or not it was warned about.
        return null;

    }

    private class FrameworkInfo
    {
        public readonly List<string> Directories = new List<string>();
    }
}
