/*
 * Identifies a project by its file path plus the active solution configuration and platform. The
 * constructors fill the three public fields and a private lowercase id string, and equality,
 * hashing and ToString all go through that id. A null or unsupported DTE project, or a null path,
 * yields the null identity, which IsNull reports.
 */
using System;
using System.IO;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
  public readonly struct PsProjectId : IEquatable<PsProjectId>
  {
    private readonly string id;

    public readonly string FilePath;
    public readonly string SolutionConfigurationName;
    public readonly string SolutionPlatformName;

    private static string FormatId( string filePath, string configurationName, string platformName )
    {
      // Example: C:\Src\App.csproj, Debug, x64 gives c:\src\app.csproj|debug|x64. A null
      // configuration gives an empty segment, because ?. yields null and concatenation treats null
      // as empty.
      return filePath.ToLowerInvariant() + "|" + configurationName?.ToLowerInvariant() + "|" + platformName?.ToLowerInvariant();
    }

    public PsProjectId( EnvDTE.Project project )
    {
      if ( project == null || !PsProjectInfo.IsSupportedProjectKind( project ) )
      {
        this.FilePath = null;
        this.SolutionConfigurationName = null;
        this.SolutionPlatformName = null;
        this.id = null;
      }
      else
      {
        var configurationManager = project.ConfigurationManager;
        // When there is no configuration manager or no active configuration, both name fields stay
        // null.
        var activeSolutionConfiguration = configurationManager?.GetActiveConfigurationSafe();

        this.FilePath = project.FileName;
        this.SolutionConfigurationName = activeSolutionConfiguration?.ConfigurationName;
        this.SolutionPlatformName = activeSolutionConfiguration?.PlatformName;


        this.id = FormatId( this.FilePath, this.SolutionConfigurationName, this.SolutionPlatformName );
      }
    }

    public PsProjectId( Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy ) : this( hierarchy.ToDteProject() )
    {
     
    }

    public PsProjectId( PsDteProjectInfo dteProjectInfo ) : this( dteProjectInfo.Path, dteProjectInfo.SolutionConfigurationName, dteProjectInfo.SolutionPlatformName )
    {

    }

    public PsProjectId( string filePath, string solutionConfigurationName, string solutionPlatformName )
    {
      if ( filePath == null )
      {
        this.FilePath = null;
        this.SolutionConfigurationName = null;
        this.SolutionPlatformName = null;
        this.id = null;
      }
      else
      {
        // Relative paths are resolved against the current directory here, while the DTE
        // constructor keeps project.FileName as given.
        this.FilePath = Path.GetFullPath( filePath );
        this.SolutionConfigurationName = solutionConfigurationName;
        this.SolutionPlatformName = solutionPlatformName;
        this.id = FormatId( this.FilePath, this.SolutionConfigurationName, this.SolutionPlatformName );
      }
    }

    [SafeForDependencyAnalysis]
    public bool IsNull => this.id == null;

    public override string ToString()
    {
      return this.id ?? "null";
    }

    public bool Equals(PsProjectId other)
    {
      return string.Equals(this.id, other.id);
    }

    public override bool Equals(object obj)
    {
      // A null object compares equal to a null identity, just as two null ids are equal.
      if (ReferenceEquals(null, obj))
      {
        return this.IsNull;
      }
      return obj is PsProjectId && Equals((PsProjectId) obj);
    }

    public override int GetHashCode()
    {
      // All null identities hash to 0, consistent with their being equal.
      if ( this.id == null )
      {
        return 0;
      }

      return this.id.GetHashCode();
    }

    public static bool operator ==(PsProjectId left, PsProjectId right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(PsProjectId left, PsProjectId right)
    {
      return !left.Equals(right);
    }
  }
}
