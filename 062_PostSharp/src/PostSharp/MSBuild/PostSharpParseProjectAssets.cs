/*
 * Reads a NuGet assets file and turns each .dll listed under a package library into an MSBuild
 * item, using the first package folder where that file actually exists on disk. NuGet's loading
 * messages go through the nested Logger adapter. It forwards warnings and errors to the task log
 * and records whether an error occurred, so Execute can stop right after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using NuGet.Common;
using NuGet.ProjectModel;

namespace PostSharp.MSBuild
{
  public sealed class PostSharpParseProjectAssets : Task
  {
    [Required]
    public string AssetsFile { get; set; }

    [Output]
    public ITaskItem[] OtherReferences { get; private set; }

    public override bool Execute()
    {
      if ( !File.Exists( this.AssetsFile ) )
      {
        Log.LogError( "The file '" + this.AssetsFile + "' does not exist." );
        return false;
      }

      Logger logger = new Logger( this.Log );

      LockFile lockFile = LockFileUtilities.GetLockFile( this.AssetsFile, logger );
      // Any error NuGet logged while loading the assets file ends the task with failure, even if a
      // lock file object was returned.
      if ( logger.HasError )
        return false;

      List<ITaskItem> list = new List<ITaskItem>();

      foreach ( LockFileLibrary library in lockFile.Libraries )
      {
        // Libraries whose type is anything other than "package" (case-insensitive) are skipped.
        if ( !library.Type.Equals( "package", StringComparison.OrdinalIgnoreCase ) )
          continue;

        foreach ( var dllPath in library.Files )
        {
          if ( dllPath.EndsWith( ".dll", StringComparison.OrdinalIgnoreCase ) )
          {

            // This check runs only once a .dll is found, so an assets file with no package .dll
            // succeeds even when it lists no package folders.
            if ( lockFile.PackageFolders.Count <= 0 )
            {
              Log.LogError( "The file '" + this.AssetsFile + "' does not contain list of package folders." );
              return false;
            }

            // Folders are tried in listed order; the break after the first hit gives each .dll at
            // most one item, and a .dll found in no folder is dropped without a message.
            foreach ( LockFileItem packageFolder in lockFile.PackageFolders )
            {
              // E.g. folder "root", library path "foo/1.0.0" and file "lib/net45/foo.dll" give
              // "root/foo/1.0.0/lib/net45/foo.dll", whose slashes the next line converts to the
              // platform separator.
              string fullPath = $"{packageFolder.Path}/{library.Path}/{dllPath}";
              fullPath = fullPath.Replace( '/', Path.DirectorySeparatorChar );

              if ( File.Exists( fullPath ) )
              {
                TaskItem taskItem = new TaskItem( fullPath );
                list.Add( taskItem );
                break;
              }
            }
          }
        }
      }

      this.OtherReferences = list.ToArray();

      return true;
    }

    private class Logger : NuGet.Common.ILogger
    {
      private readonly TaskLoggingHelper log;

      public bool HasError { get; private set; }

      public Logger( TaskLoggingHelper log )
      {
        this.log = log;
      }

      /// <summary>
      /// Only Warning and Error reach the task log; every other level is discarded, and Error also
      /// sets HasError.
      /// </summary>
      public void Log( LogLevel level, string data )
      {
        switch ( level )
        {
          case LogLevel.Warning:
            this.log.LogWarning( data );
            break;

          case LogLevel.Error:
            this.log.LogError( data );
            this.HasError = true;
            break;
        }
      }

      public void LogDebug( string data )
      {
        this.Log( LogLevel.Debug, data );
      }

      public void LogVerbose( string data )
      {
        this.Log( LogLevel.Verbose, data );
      }

      public void LogInformation( string data )
      {
        this.Log( LogLevel.Information, data );
      }

      public void LogMinimal( string data )
      {
        this.Log( LogLevel.Minimal, data );
      }

      public void LogWarning( string data )
      {
        this.Log( LogLevel.Warning, data );
      }

      public void LogError( string data )
      {
        this.Log( LogLevel.Error, data );
      }

      public void LogInformationSummary( string data )
      {
        this.Log( LogLevel.Information, data );
      }

      /// <summary>
      /// Logging is synchronous, so an already completed task is returned.
      /// </summary>
      public System.Threading.Tasks.Task LogAsync( LogLevel level, string data )
      {
        this.Log( level, data );
        return System.Threading.Tasks.Task.CompletedTask;
      }

      public void Log( ILogMessage message )
      {
        this.Log( message.Level, message.Message );
      }

      public System.Threading.Tasks.Task LogAsync( ILogMessage message )
      {
        this.Log( message.Level, message.Message );
        return System.Threading.Tasks.Task.CompletedTask;
      }
    }
  }
}
