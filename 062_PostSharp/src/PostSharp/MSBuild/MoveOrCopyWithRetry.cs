/*
 * MSBuild task base that moves or copies one file from Source to Destination, or several
 * SourceFiles into DestinationFolder. Each transfer goes to IORetryUtility.ProcessFile with the
 * subclass's Do as the action. Execute creates a cancellation source for the run and disposes it
 * at the end, and Cancel signals that source so retries stop. Both timeouts are in milliseconds.
 */
namespace PostSharp.MSBuild;

using Microsoft.Build.Framework;
using System;
using System.IO;
using System.Threading;

public abstract class MoveOrCopyWithRetry : BaseTask, ICancelableTask
{
    private CancellationTokenSource? cancellationTokenSource;

    /// <summary>
    /// Used only to build the description in log messages, e.g. "&lt;verb&gt; a.dll to b.dll".
    /// </summary>
    private readonly string verb;

    internal MoveOrCopyWithRetry( string verb )
    {
        this.verb = verb;
    }

    public string? Source { get; set; }

    public ITaskItem[]? SourceFiles { get; set; }

    public string? Destination { get; set; }

    public ITaskItem? DestinationFolder { get; set; }

    /// <summary>
    /// Total retry time per file; the 10 × 1000 default is 10 s.
    /// </summary>
    public int Timeout { get; set; } = 10 * 1000;

    /// <summary>
    /// Delay before the single locked-file warning; 100 ms by default.
    /// </summary>
    public int WarningTimeout { get; set; } = 100;

    public override bool Execute()
    {
        this.cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Source takes precedence: when it is set, SourceFiles and DestinationFolder are
            // ignored.
            if ( !string.IsNullOrEmpty( this.Source ) )
            {
                if ( string.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );

                    return false;
                }
                else
                {
                    return this.DoWithRetry( this.Source, this.Destination );
                }
            }
            else if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null || string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );

                    return false;
                }
                else
                {
                    // Files are processed in order, and the first failure stops the loop, leaving
                    // later files untouched.
                    foreach ( var sourceFile in this.SourceFiles )
                    {
                        var source = Path.GetFullPath( sourceFile.ItemSpec );
                        // The source is resolved against the current directory, and its file name
                        // is kept: bin/a.dll with folder obj gives obj/a.dll.
                        var destination = Path.Combine( this.DestinationFolder.ItemSpec, Path.GetFileName( source ) );

                        if ( !this.DoWithRetry( source, destination ) )
                        {
                            return false;
                        }
                    }
                }
            }

            // Also reached when neither Source nor SourceFiles is set, so the task succeeds
            // without doing anything.
            return true;
        }
        finally
        {
            this.cancellationTokenSource?.Dispose();
        }
    }

    private bool DoWithRetry( string source, string destination )
    {
        return IORetryUtility.ProcessFile(
            source,
            destination,
            this.Do,
            $"{this.verb} {source} to {destination}",
            TimeSpan.FromMilliseconds( this.Timeout ),
            TimeSpan.FromMilliseconds( this.WarningTimeout ),
            this.Logger,
            this.cancellationTokenSource!.Token );
    }

    public void Cancel()
    {
        // Signals the token that ProcessFile checks before each attempt.
        this.cancellationTokenSource!.Cancel();
    }

    /// <summary>
    /// Performs the actual move or copy. When it runs, ProcessFile has already created the
    /// destination directory and deleted any existing destination file.
    /// </summary>
    internal abstract void Do( string source, string destination );
}
