/*
 * Abstract base for a platform that stores its identifier and a read-only snapshot of its
 * supported version ranges. Subclasses decide how a project's reference directories, profile
 * directory and additional directories are found.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Xml.Linq;
using PostSharp.Sdk.Extensibility;


internal abstract class TargetFrameworkBase
{
    #region Properties

    private string identifier;
    private IReadOnlyList<VersionRange> supportedVersions;

    /// <summary>
    /// Gets the identifier of this platform.
    /// </summary>
    public string GetIdentifier()
    {
        return this.identifier;
    }


    /// <summary>
    /// Gets the list of supported versions.
    /// </summary>
    public IReadOnlyList<VersionRange> GetSupportedVersions()
    {
        return this.supportedVersions;
    }

    #endregion

    public abstract IEnumerable<string> EnumerateReferenceDirectories( Project project,
                                                                       XElement additionalDirectoryElement );

    public abstract string ReadProfileDirectory( XElement targetFrameworkElement );
    public abstract IEnumerable<string> EnumerateAdditionalDirectories( Project project );

    protected TargetFrameworkBase( string identifier,
                                   IEnumerable<VersionRange> supportedVersions )
    {
        this.identifier = identifier;
        // The ranges are copied into a new list before wrapping, so later changes to the caller's
        // sequence do not show here, and a null sequence throws.
        this.supportedVersions = new List<VersionRange>( supportedVersions ).AsReadOnly();
    }
}
