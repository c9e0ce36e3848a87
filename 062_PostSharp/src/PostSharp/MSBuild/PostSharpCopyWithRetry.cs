using System;
using System.IO;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// MSBuild task that copies a file with retry in case of read/write exceptions. Such exceptions occur
  /// frequently when the source file is being written by another process. This is typically an expected
  /// behavior and we don't want to create a false alarm.
  /// </summary>
  public class PostSharpCopyWithRetry : MoveOrCopyWithRetry
  {
    // Set when the native hard-link entry point cannot be found, so that hard-linking is not attempted again.
    private static bool entryPointNotFound;

    public bool UseHardLink { get; set; }
    /// <summary>
    /// Initializes a new <see cref="PostSharpCopyWithRetry"/>.
    /// </summary>
    public PostSharpCopyWithRetry()
      : base( "copy" )
    {
    }

    internal override void Do( string source, string destination )
    {
      bool destinationExists = File.Exists( destination );

      if ( !destinationExists || File.GetLastWriteTime( source ) > File.GetLastWriteTime( destination ) )
      {
        if ( this.UseHardLink && !entryPointNotFound )
        {
          // Can only hard-link not existing files, so delete that one first.
          if ( destinationExists )
          {
            File.Delete( destination );
          }

          // Hard-link the file if possible or copy otherwise.
          if ( PlatformFileSystemHelper.CreateHardLink( Path.GetFullPath( source ), Path.GetFullPath( destination ), out Exception exception ) )
          {
            return;
          }
          else if ( exception is EntryPointNotFoundException)
          {
            entryPointNotFound = true;
          }
          else if ( !PostSharp.Platform.Utilities.FileSystemHelper.IsLockException( exception ) )
          {
            throw exception;
          }
        }

        File.Copy( source, destination, true );
      }
    }
  }
}
