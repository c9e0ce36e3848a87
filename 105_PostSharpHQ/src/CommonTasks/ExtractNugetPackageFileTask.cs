/*
 * Copies one named file out of a NuGet package into a target directory, as a progress task.
 * Execute opens the package read-only, looks up the part whose relative URI equals the given
 * string, and streams it to the target directory under its file name. All work runs synchronously
 * before an already-completed task is returned, and the observer and cancellation token are never
 * consulted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.CommonTasks
{
  [ImmutableAttribute]
  public class ExtractNugetPackageFileTask : IProgressTask, INotifyPropertyChanged
  {
    private readonly string fileUriToUnpack;
    private readonly string packageFileFullName;
    private readonly string targetPath;
    public string Caption { get; private set; }

    public ExtractNugetPackageFileTask( string packageFileFullName, string fileUriToUnpack, string targetPath )
    {
      this.packageFileFullName = packageFileFullName;
      this.fileUriToUnpack = fileUriToUnpack;
      this.targetPath = targetPath;
      // The caption is the last path segment, so "/lib/net45/a.dll" gives "a.dll".
      this.Caption = Path.GetFileName( fileUriToUnpack );
    }

    public bool IsLongRunning
    {
      get { return false; }
    }

    public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
    {
      using (var package = Package.Open( this.packageFileFullName, FileMode.Open, FileAccess.Read ))
      {
        var uri = new Uri( this.fileUriToUnpack, UriKind.Relative );
        PackagePart part = package.GetParts().SingleOrDefault( x => x.Uri == uri );
        string targetFileName = Path.Combine( this.targetPath, Path.GetFileName( this.fileUriToUnpack ) );

        // With no matching part, nothing is written and the task still completes normally.
        if ( part != null )
        {
          using (Stream source = part.GetStream( FileMode.Open, FileAccess.Read ))
          {
            // File.Create replaces any existing file of that name.
            using (Stream target = File.Create( targetFileName ))
            {
              byte[] data = new byte[4096];
              int count;
              // Copies in chunks of up to 4096 bytes until Read returns 0 at end of stream.
              while ((count = source.Read( data, 0, data.Length )) > 0)
              {
                target.Write( data, 0, count );
              }
            }
          }
        }
      }

      return Task.FromResult( true );
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
