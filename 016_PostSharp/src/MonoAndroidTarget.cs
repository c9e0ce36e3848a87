/*
 * Describes the MonoAndroid platform from version 2.2 upward. It lists the reference directories
 * parsed from an XML element, adding a Facades subfolder for some of them, and reports no profile
 * directory and no additional directories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using PostSharp.Sdk.Extensibility;

internal class MonoAndroidTarget : TargetFrameworkBase
{
    public MonoAndroidTarget()
        : base( "MonoAndroid",
                new[] { new VersionRange( new Version( 2, 2 ), null ) } )
    {
    }

    public override IEnumerable<string> EnumerateReferenceDirectories( Project project,
                                                                       XElement additionalDirectoryElement )
    {
        string[] versionDirectories = FrameworkParser.ParseDirectories( additionalDirectoryElement );

        foreach ( string versionedDirectory in versionDirectories )
        {
            yield return versionedDirectory;

            // This is a plain substring test, so ".../v1.0" matches and so does ".../v11.0"; the
            // Facades path is yielded right after its parent.
            if ( versionedDirectory.Contains( "1.0" ) )
            {
                yield return Path.Combine( versionedDirectory, "Facades" );
            }
        }
    }

    public override string ReadProfileDirectory( XElement targetFrameworkElement )
    {
        return null;
    }

    public override IEnumerable<string> EnumerateAdditionalDirectories( Project project )
    {
        return Enumerable.Empty<string>();
    }
}
