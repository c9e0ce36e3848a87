/*
 * Sets the last-write time of each given file to the reference file's last-write time plus Delay
 * milliseconds. Paths that don't exist yet are created as empty files first.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// An MSBuild task that touches a set of file with a delay after the last-write time of a reference file.
  /// </summary>
  public sealed class PostSharpTouchWithDelay : Task
  {
    ITaskItem[] files;
    ITaskItem referenceFile;
    long delay = 1000;

    [Required]
    public ITaskItem[] Files
    {
      get { return this.files; }
      set { this.files = value; }
    }

    public long Delay
    {
      get { return this.delay; }
      set { this.delay = value; }
    }

    [Required]
    public ITaskItem ReferenceFile
    {
      get { return this.referenceFile; }
      set { this.referenceFile = value; }
    }

    public override bool Execute()
    {
      // Computed once, so every file gets the same time. For example, a reference written at
      // 10:00:00 with the default 1000 ms delay gives 10:00:01.
      DateTime referenceTime = File.GetLastWriteTime( this.referenceFile.ItemSpec ).AddMilliseconds( this.delay );

      foreach ( ITaskItem item in this.files )
      {
        string path = item.ItemSpec;
        this.Log.LogMessage( "Touching {0}.", path );

        // Opening the file for write and disposing it creates an empty file, so SetLastWriteTime
        // below has a file to act on.
        if ( !File.Exists( path ) )
        {
          using ( FileStream fileStream = File.OpenWrite( path ) )
          {
            fileStream.Flush();
          }
        }

        File.SetLastWriteTime( path, referenceTime );
      }

      return true;
    }
  }
}
