using System.IO;
using System.Reflection;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// MSBuild task that determines the fully-qualified parent of the directory containing the assembly in which the tasks are defined.
  /// This task should be used instead of $(MSBuildThisFileDirectory) which is wrong when tasks are defined in an inner directory.
  /// </summary>
  public sealed class PostSharpGetDirectory : Task
  {
    ITaskItem directory;

    [Output]
    public ITaskItem Directory
    {
      get { return this.directory; }
      set { this.directory = value; }
    }

    public override bool Execute()
    {
      this.directory = new TaskItem( Path.GetDirectoryName( Path.GetDirectoryName( Path.GetFullPath( GetType().GetTypeInfo().Assembly.Location ) ) ) );
      return true;
    }
  }
}
