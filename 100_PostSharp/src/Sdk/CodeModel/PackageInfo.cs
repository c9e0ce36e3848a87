using System;
using System.IO;
using NuGet.Versioning;
using PostSharp.Platform;

namespace PostSharp.Sdk.CodeModel
{
  /// <summary>
  /// Represents a package in the global packages directory. This structure encapsulates
  /// the folder of a copy of a package, its version and how to find its tools, if any.
  /// </summary>
  public class PackageInfo
  {
    private bool toolsDirectoryDiscovered;
    private string toolsDirectory;
    private readonly char nameVersionSeparator;

    /// <summary>
    /// Gets the name of the package.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the version of the package.
    /// </summary>
    internal NuGetVersion Version { get; }

    /// <summary>
    /// Gets the directory of the copy of the package (<c>%UserProfile%\.nuget\packages\NAME\VERSION</c>).
    /// </summary>
    public string PackageDirectory { get; }

    /// <summary>
    /// Gets the directory of the repository in which the package is located (usually <c>%UserProfile%\.nuget\packages</c>).
    /// </summary>
    public string RepositoryDirectory { get; }

    /// <summary>
    /// Gets the directory of the tools scripts or <c>null</c> if the package doesn't have tools.
    /// </summary>
    public string ToolsDirectory 
    {
      get
      {
        if (!this.toolsDirectoryDiscovered)
        {
          this.toolsDirectoryDiscovered = true;
          this.toolsDirectory = this.FindToolsDirectory();
        }

        return this.toolsDirectory;
      }
    }

    internal PackageInfo(string name, NuGetVersion version, string packageDirectory, string repositoryDirectory, char nameVersionSeparator)
    {
      this.PackageDirectory = packageDirectory;
      this.Name = name;
      this.Version = version;
      this.RepositoryDirectory = repositoryDirectory;
      this.nameVersionSeparator = nameVersionSeparator;
    }

    private string FindToolsDirectory()
    {
      string pathToSearch;
      var fileSystemService = SystemServiceLocator.GetService<IFileSystemService>(true);

      if ( this.Name != null &&
           this.Name.StartsWith("PostSharp.", StringComparison.OrdinalIgnoreCase) &&
           this.Name.EndsWith(".Redist", StringComparison.OrdinalIgnoreCase)) 
      {
        // If we are on a PostSharp.<Toolset>.Redist package, build a conventional path to locate the tools package.
        string toolsPackageName = this.Name.Substring( 0, this.Name.Length - ".Redist".Length );
        pathToSearch = Path.Combine( this.RepositoryDirectory,
            toolsPackageName + this.nameVersionSeparator + this.Version );

        if (!fileSystemService.DirectoryExists(pathToSearch))
        {
          // NuGet packages may be lower-cased.
          pathToSearch = Path.Combine( this.RepositoryDirectory,
              toolsPackageName.ToLowerInvariant() + this.nameVersionSeparator + this.Version );
        }
      }
      else
      {
        pathToSearch = this.PackageDirectory;
      }

      var directory = Path.Combine( pathToSearch, "tools" );

      if (fileSystemService.DirectoryExists(directory)) 
        return directory;
      else
        return null;
    }
  }
}
