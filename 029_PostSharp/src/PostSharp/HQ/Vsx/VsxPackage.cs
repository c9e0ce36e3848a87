/*
 * Describes a Visual Studio extension package: its identity, key file, required version, where to
 * get it (search term or local VSIX file) and which Visual Studio versions it targets. The two
 * internal constructors both feed the private one. One takes a minimum version with an empty
 * supported list, the other an explicit list whose lowest entry becomes the minimum. IsVsSupported
 * then checks the explicit list when it is non-empty, otherwise the minimum.
 */
using System;
using System.Linq;

namespace PostSharp.HQ.Vsx
{
  public sealed class VsxPackage
  {
    internal VsxPackage( string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName, Version minimalVsVersion ) :
      this( id, name, allUsers, keyFileName, requiredVersion, searchTerm, localVsixFileName, minimalVsVersion, new Version[0] )
    {
    }

    /// <summary>
    /// For example, {15.0, 14.0} gives MinimalVsVersion 14.0.
    /// </summary>
    internal VsxPackage( string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName, Version[] supportedVsVersions ) :
      this( id, name, allUsers, keyFileName, requiredVersion, searchTerm, localVsixFileName, supportedVsVersions.OrderBy( v => v ).FirstOrDefault(),
            supportedVsVersions )
    {
    }

    private VsxPackage( string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName,
                        Version minimalVsVersion, Version[] supportedVsVersions )
    {
      // At least one source must be given.
      if ( string.IsNullOrEmpty( searchTerm ) && string.IsNullOrEmpty( localVsixFileName ) )
        throw new ArgumentException( "At least one of searchTerm or localVsixFileName arguments has to be specified." );

      this.Id = id;
      this.Name = name;
      this.AllUsers = allUsers;
      this.KeyFileName = keyFileName;
      this.RequiredVersion = requiredVersion;
      this.SearchTerm = searchTerm;
      this.MinimalVsVersion = minimalVsVersion;
      this.SupportedVsVersions = supportedVsVersions;
      this.LocalVsixFileName = localVsixFileName;
    }

    public string KeyFileName { get; private set; }
    public Version RequiredVersion { get; private set; }
    public string Id { get; private set; }
    public string Name { get; private set; }
    public bool AllUsers { get; private set; }
    public string SearchTerm { get; private set; }
    public Version MinimalVsVersion { get; private set; }
    public Version[] SupportedVsVersions { get; private set; }
    public string LocalVsixFileName { get; private set; }

    public bool IsVsSupported( string vsVersion )
    {
      // Version.Parse throws on malformed input such as "15".
      return this.IsVsSupported( Version.Parse( vsVersion ) );
    }

    public bool IsVsSupported( Version vsVersion )
    {
      // With list {14.0, 15.0}, 16.0 is rejected despite exceeding the minimum. Contains uses
      // exact Version equality, so 15.0.0 does not match 15.0.
      if ( this.SupportedVsVersions.Any() )
        return this.SupportedVsVersions.Contains( vsVersion );
      else
        return this.MinimalVsVersion <= vsVersion;
    }
  }

}
